/*
 * Sets up the scene descriptor for a 12d XML document. The camera starts at the origin, looking
 * along +z with y up. If any units element contains a metric child, units become meters and the
 * static scale becomes 1 / toMeters.
 */
using System.Xml;
using vim;
using vimexp;

namespace Import12d
{
	class SceneDesc : vim.Vimexp2.SceneDescriptor
	{
		private double toMeters = 3.280839895013123 ;
		/// <summary>
		/// Static, so it keeps the value set by the last metric document and stays 1.0 when none
		/// was metric.
		/// </summary>
		public static double scale = 1.0;
		public SceneDesc(XmlDocument xDoc)
		{
			data.cam_pos = new Vector3();
			data.cam_up = new Vector3() { x = 0.0f, y = 1.0f, z = 0.0f };
			data.cam_dir = new Vector3() { x = 0.0f, y = 0.0f, z = 1.0f };

            XmlNodeList units = xDoc.DocumentElement.GetElementsByTagName("units");
		   
            foreach (XmlNode units_node in units)
            {
                foreach (XmlNode child_node in units_node)
                {
                    if (child_node.Name == "metric" )
                    {
                        data.units = vimexp.Units.METERS;
                        scale = 1.0 /this.toMeters;
                        // break leaves only the inner loop; later units elements are still
                        // scanned.
                        break;
                    }
                }
            }
        }
	}
}
