/*
 * Holds a read-only string value that is set by the public constructor; the protected constructor
 * leaves it null.
 */
namespace Evvirel
{
    public class IfcGloballyUniqueId
    {
        protected IfcGloballyUniqueId()
        {
        }

        public IfcGloballyUniqueId(string inVal)
        {
            m_value = inVal;
        }

        public string value
        {
            get
            {
                return m_value;
            }
        }

        private string m_value;
    }
}
