/*
 * Locate command event handler whose filter accepts every element offered and whose other
 * callbacks do nothing.
 */
using Bentley.Interop.MicroStationDGN;

namespace Evvirel
{
    class FinderElement : ILocateCommandEvents
    {
        public void Accept(Element Element, ref Point3d Point, View View)
        {
        }

        public void Cleanup()
        {
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
        }

        public void LocateFailed()
        {
        }

        /// <summary>
        /// Setting Accepted to true lets any element pass the locate filter.
        /// </summary>
        public void LocateFilter( Element Element, ref Point3d Point, ref bool Accepted)
        {
            Accepted = true;
        }

        public void LocateReset()
        {
        }

        public void Start()
        {
        }
    }
}
