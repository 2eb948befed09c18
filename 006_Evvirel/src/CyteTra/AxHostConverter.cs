/*
 * Subclasses AxHost only to reach its protected static picture converters, converting an Image to
 * IPictureDisp and back. The private constructor keeps the class from being instantiated.
 */
using System.Drawing;
using System.Windows.Forms;
using stdole;


namespace CyteTra
{
    class AxHostConverter : AxHost
    {
        private AxHostConverter() : base("") { }

        public static IPictureDisp ImageToPictureDisp(Image image)
        {
            return (IPictureDisp)GetIPictureDispFromPicture(image);
        }

        public static Image PictureDispToImage(IPictureDisp pictureDisp)
        {
            return GetPictureFromIPicture(pictureDisp);
        }
    }
}
