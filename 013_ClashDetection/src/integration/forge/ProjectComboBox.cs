/*
 * Closes the generic Forge combo box over ProjectWrapper for the project picker.
 */
namespace integration.forge
{
  public class ProjectComboBox : ForgeIntegrationComboBox<ProjectWrapper> { }
}
