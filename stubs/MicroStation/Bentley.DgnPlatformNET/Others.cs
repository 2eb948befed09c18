// Stand-in for MicroStation CONNECT's Bentley.Exceptions, Bentley.ECObjects and Bentley.DgnDisplayNET
// namespaces (separate assemblies in the host), as far as the MicroStation plug-in (021) names them.
namespace Bentley.Exceptions
{
    public class EnvironmentalException : System.Exception
    {
        public EnvironmentalException(string message) : base(message) { }
    }
}
namespace Bentley.ECObjects.Instance { internal static class Namespace { } }
namespace Bentley.ECObjects.Schema { internal static class Namespace { } }
namespace Bentley.DgnDisplayNET { internal static class Namespace { } }
