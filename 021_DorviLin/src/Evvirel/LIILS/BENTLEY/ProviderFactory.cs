/*
 * Pairs a switchback link with a document id as an immutable value, and adapts the factory
 * interface by forwarding each From call to Provider.Create, which returns the one shared provider
 * instance.
 */
using vimexp;

namespace Evvirel.LIILS.BENTLEY
{
    public readonly struct SwitchbackLinkData
    {
        public readonly vim.SwitchbackLink Link;
        public readonly string DocumentId;

        public SwitchbackLinkData(vim.SwitchbackLink link, string documentId)
        {
            Link = link;
            DocumentId = documentId;
        }
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, string identifier) => Provider.Create(switchbackLinkData, identifier);
    }
}
