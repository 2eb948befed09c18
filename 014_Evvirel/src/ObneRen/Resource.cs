// New in the build: the images of EvvirelForm's buttons (the form's Designer reads them). The art is
// not in the repository: each is a blank placeholder of the button's image size.
using System.Drawing;

namespace ObneRen
{
    internal static class Resource
    {
        static Bitmap Placeholder() => new Bitmap(48, 48);

        internal static Bitmap export3d => Placeholder();
        internal static Bitmap issue_tracker => Placeholder();
        internal static Bitmap new_issue => Placeholder();
    }
}
