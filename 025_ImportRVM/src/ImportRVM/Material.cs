/*
 * Materials built from an RVM colour. One is a default light grey (0.9) named "default". The other
 * takes its diffuse colour from the first three values of a double array, narrowed to float.
 */
using vim;

namespace ImportRVM
{
    public class Material : vim.Vimexp2.SceneMaterial
    {
        public Material()
        {
            data.name = "default";
            data.diffuse_color = new vim.Vector3 { x = 0.9f, y = 0.9f, z = 0.9f };
            CalculateId();
        }

        public Material(double[] colors)
        {
            data.diffuse_color = new vim.Vector3
                { x = (float)(colors[0]), y = (float)(colors[1]), z = (float)(colors[2]) };
            CalculateId();
        }
    }
}
