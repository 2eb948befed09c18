/*
 * Immutable pair of a switchback link and a document id, used as the scene data the ARCHICAD
 * provider reads.
 */
using vim;

namespace Evvirel.LIILS.ARCHICAD
{
    public readonly struct SwitchbackLinkData
    {
        public readonly SwitchbackLink Link;
        public readonly string DocumentId;
        public SwitchbackLinkData(SwitchbackLink link, string documentId)
        {
            Link = link;
            DocumentId = documentId;
        }
    }
}
