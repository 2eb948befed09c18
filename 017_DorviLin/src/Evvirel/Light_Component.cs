/*
 * Builds a point or spot light component from a flat array of doubles, attaches it to a property
 * id and derives its Id from a hash of its light settings.
 */
using System;
using System.Text;
using vim;
using vimexp;
using Guid = vimexp.Guid;

namespace Evvirel {
    class Light_Component : vim.Vimexp2.vLight_Component {
        /// <summary>
        /// Indices 0 to 2 are not read here. Indices 3-5 hold the color and 6 selects the type. A
        /// value of 0 gives a point light with intensity at 7; any other value gives a spot light
        /// with its angle at 7, a 3x3 rotation in row order at 8-16 and intensity at 17.
        /// </summary>
        public Light_Component(System.Array array, Guid propId) {
            data.prop_id = propId;
            data.color = new Vector3();
            data.color.x = (float)(double)array.GetValue(3);
            data.color.y = (float)(double)array.GetValue(4);
            data.color.z = (float)(double)array.GetValue(5);

            if ((double)array.GetValue(6) == 0)
            {
                data.light_type = Component.LightType.POINT;
                data.intensity = (float)(double)array.GetValue(7);
                data.spot_angle = 0;
            }
            else
            {
                data.light_type = Component.LightType.SPOT;
                data.spot_angle = (float)(double)array.GetValue(7);
                data.rotation = new Matrix3x3();
                data.rotation.m00 = (float)(double)array.GetValue(8);
                data.rotation.m01 = (float)(double)array.GetValue(9);
                data.rotation.m02 = (float)(double)array.GetValue(10);

                data.rotation.m10 = (float)(double)array.GetValue(11);
                data.rotation.m11 = (float)(double)array.GetValue(12);
                data.rotation.m12 = (float)(double)array.GetValue(13);

                data.rotation.m20 = (float)(double)array.GetValue(14);
                data.rotation.m21 = (float)(double)array.GetValue(15);
                data.rotation.m22 = (float)(double)array.GetValue(16);

                data.intensity = (float)(double)array.GetValue(17);
            }
            // The hash covers type, intensity, angle, rotation and color but not propId, so
            // identical lights on different properties get the same Id. Point lights hash whatever
            // rotation data already holds.
            StringBuilder str = new StringBuilder();
            str.Append(data.light_type);
            str.Append(data.intensity);
            str.Append(data.spot_angle);
            str.Append(data.rotation.m00);
            str.Append(data.rotation.m01);
            str.Append(data.rotation.m02);
            str.Append(data.rotation.m10);
            str.Append(data.rotation.m11);
            str.Append(data.rotation.m12);
            str.Append(data.rotation.m20);
            str.Append(data.rotation.m21);
            str.Append(data.rotation.m22);
            str.Append(data.color.x);
            str.Append(data.color.y);
            str.Append(data.color.z);
            this.Id = Utils.IntToGUID((uint)(str.ToString().GetHashCode()));
        }
    }
}
