/*
 * Closes the generic Forge combo box over HubWrapper for the hub picker.
 */
namespace integration.forge
{
  public class HubComboBox : ForgeIntegrationComboBox<HubWrapper> { }
}
