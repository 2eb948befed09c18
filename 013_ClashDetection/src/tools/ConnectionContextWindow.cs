using UnityEngine;

namespace tools
{
    /// <summary>
    /// The connection context window. Its controller of dynamic resources is created once at
    /// start-up by Initializer; nothing else in the viewer reaches either class, so neither holds
    /// members of its own.
    /// </summary>
    public sealed class ConnectionContextWindow : MonoBehaviour
    {
        public sealed class DynamicResourcesController
        {
        }
    }
}
