/*
 * Properties of MsgConnect; the MsgConnect serializer methods in General.cs read and write them.
 */
namespace DorviLin
{
    public partial class MsgConnect
    {
        public AppConfig config { get; set; }
        public int router_id { get; set; }
        public bool connect { get; set; }
        public bool master { get; set; }
        public string environment { get; set; }
    }


}
