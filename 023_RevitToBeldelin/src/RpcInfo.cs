/*
 * A MeshInfo that also carries a float Scale.
 */
namespace RevitToBeldelin
{
  internal class RpcInfo : MeshInfo
  {
    internal float Scale { get; set; }
  }
}
