/*
 * Gives MarkersApp a static Instance property that returns InventorPlugin.Instance.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using amazon.lib;
using DorviLin;
using ralveto.db;
using Inventor;

namespace Evvirel
{
    public class MarkersApp
    {
        public static InventorPlugin Instance { get { return InventorPlugin.Instance; } }
    }
}
