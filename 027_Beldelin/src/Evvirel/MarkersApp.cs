/*
 * Static accessor that exposes SketchUPClient5.Instance under the MarkersApp name.
 */
using amazon.lib;
using DorviLin;
using System.Security.Cryptography.X509Certificates;

namespace Evvirel
{
    public class MarkersApp
    {
        public static Beldelin.SketchUPClient5 Instance
        {
            get
            {
                return Beldelin.SketchUPClient5.Instance;
            }
        }
    }
}
