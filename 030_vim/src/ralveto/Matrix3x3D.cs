/*
 * Double-precision twin of Matrix3x3, with the same field layout, identity default, adjugate-based
 * inverse returned as a new object, and row-vector transform.
 */
namespace ralveto
{
    public class Matrix3x3d
    {
        public double _11, _12, _13;
        public double _21, _22, _23;
        public double _31, _32, _33;

        /// <summary>
        /// The off-diagonal fields default to zero, giving the identity.
        /// </summary>
        public Matrix3x3d()
        {
            _11 = _22 = _33 = 1;
        }

        public Matrix3x3d Inverse()
        {
            Matrix3x3d result = new Matrix3x3d();
            // Expands along the first row; the adjugate entries below reuse the same 2x2 minors,
            // each scaled by 1/d.
            double d = _11 * (_22 * _33 - _32 * _23) - _12 * (_21 * _33 - _23 * _31) + _13 * (_21 * _32 - _22 * _31);
            // With d == 0 the double division yields infinity or NaN rather than throwing.
            double idet = 1 / d;
            result._11 = idet * (_22 * _33 - _32 * _23);
            result._12 = idet * (_13 * _32 - _12 * _33);
            result._13 = idet * (_12 * _23 - _13 * _22);
            result._21 = idet * (_23 * _31 - _21 * _33);
            result._22 = idet * (_11 * _33 - _13 * _31);
            result._23 = idet * (_21 * _13 - _11 * _23);
            result._31 = idet * (_21 * _32 - _31 * _22);
            result._32 = idet * (_31 * _12 - _11 * _32);
            result._33 = idet * (_11 * _22 - _21 * _12);
            return result;
        }

        /// <summary>
        /// Computes v * M for a row vector v, so the identity returns v unchanged.
        /// </summary>
        public vim.Vector3d transformVector(vim.Vector3d v)
        {
            return new vim.Vector3d
            {
                x = _11 * v.x + _21 * v.y + _31 * v.z,
                y = _12 * v.x + _22 * v.y + _32 * v.z,
                z = _13 * v.x + _23 * v.y + _33 * v.z
            };
        }
    }
}
