/*
 * Stands for one remote peer by its numeric id. Outgoing messages get that id and go to the shared
 * client router, and disconnects are passed on to the RPC layer.
 */
using System.Net.NetworkInformation;

using amazon.lib;
using vim;
using static DorviLin.RPC;
using ralveto;

namespace DorviLin
{
  public class AppClient:AppCommon
  {
    public int peer_id;
    public override int PeerID {get {return this.peer_id;}} 
    public override bool IsConnected {get {return isConnected;}} 
    public bool isConnected = true;

    public override AppCommon AppMaster {get {return ServiceClient.Singleton.appMaster;}}
    public AppClient(int peer_id, AppConfig config):base(config)
    {
      this.peer_id = peer_id;
    }

    public override void Post(Router.Msg msg)
    {
      // The id is cast to a byte, so only its low eight bits go out with the message.
      msg.peer_id = (byte)PeerID;
      ServiceClient.Singleton.router.write(msg);
    }
    public virtual void OnDisconnected(AppClient app)
    { 
  
      rpc.OnDisconnected(app);
    }
  }
}
