/*
 * AddLights has an empty body, so calls to it do nothing.
 */
using vimexp;
using vim;
using vim.Vimexp2;

namespace Beldelin
{
    class Lights
    {
        public static void AddLights(object obj_light, string s_guid)
        {
        }
    }
}
