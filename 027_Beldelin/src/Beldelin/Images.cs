/*
 * Declares an empty Images class whose constructor does nothing; it holds no state.
 */
using amazon.lib;
using System.Windows.Forms;
using vim;
using vimexp;
using System.Security.Cryptography;
using static ralveto.Utils;
using System.Drawing.Imaging;
using DorviLin;
using vim.Vimexp2;

namespace Beldelin
{
    class Images
    {
        public Images()
        {
        }
    }
}
