/*
 * Wraps a Forge hub so a combo box can list it by name, while keeping the hub for reading the
 * selection back.
 */
using amazon.lib;
using static amazon.lib.Forge;

namespace integration.forge
{
  public class HubWrapper : IGotName
  {
    public Hub hub { get; private set; }

    public HubWrapper(Hub hub)
    {
      this.hub = hub;
    }

    public string nameStr { get { return hub.name; } }
  }
}
