/*
 * Adapts the factory interface to Provider.Create, so each call returns the one shared ARCHICAD
 * provider reloaded with the given data.
 */
using vim;

namespace Evvirel.LIILS.ARCHICAD
{
    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, string string_id)
        {
            return Provider.Create(switchbackLinkData, string_id);
        }
    }
}
