/*
 * Holds the server list as it is deserialized. Each ServerNode carries an id, a name and a Urls
 * set of api, notifier, ntp and storage endpoints. ServerNodes treats the first entry of all_nodes
 * as the auto-detect node and the rest as named choices. Its lookups return new ServerNode objects
 * that share the found node's Urls.
 */
using System;
using System.Collections.Generic;

namespace vim
{
    [Serializable]
    public class Urls
    {
        public UserInfo.ServerInfo api;
        public UserInfo.ServerInfo notifier;
        public UserInfo.ServerInfo ntp;
        public UserInfo.ServerInfo storage;
    }

    [Serializable]
    public class ServerNode
    {
        public string id; // node id
        public string name;
        public Urls services;
        /// <summary>
        /// Both urls and apiUrl read services, so apiUrl throws NullReferenceException when
        /// services is null.
        /// </summary>
        public Urls urls => services; // Alias for services
        public UserInfo.ServerInfo apiUrl => services.api;
    }

    [Serializable]
    public class ServerNodes
    {
        public List<ServerNode> all_nodes;

        /// <summary>
        /// This label stands for the first node in names and lookups. A node whose own name equals
        /// it is shadowed by the auto-detect branch of GetServerInfoByName.
        /// </summary>
        public readonly string autoDetect = "Auto-detect";

        public ServerNode auto => (all_nodes != null && all_nodes.Count > 0) ? all_nodes[0] : null;
        /// <summary>
        /// Recomputed on every read: GetRange copies entries 1 onward into a fresh list. With one
        /// node the result is empty rather than null; only a null or empty all_nodes gives null.
        /// </summary>
        public List<ServerNode> nodes => (all_nodes != null && all_nodes.Count > 0) ? new List<ServerNode>(all_nodes.GetRange(1, all_nodes.Count - 1)) : null;


        /// <summary>
        /// With nodes [a, b, c] the result is the label followed by b's and c's names. Node a
        /// appears only as the label.
        /// </summary>
        public List<string> GetServerNames()
        {
            var retval = new List<string>();
            if (auto!=null)
                retval.Add(autoDetect);
            if(nodes!=null)
                foreach(var n in nodes)
                {
                    retval.Add(n.name);
                }

            return retval;
        }

        public string GetAutoUrl()
        {
            if (auto == null) return null;

            return auto.urls == null ? null : auto.apiUrl.host;
        }

        public ServerNode GetServerInfoById(string id)
        {
            // A null or empty id selects the auto node. A non-empty id is matched exactly against
            // the nodes after the first, so the auto node is never found by its own id. The
            // returned object is new, but its services is the found node's Urls, not a copy.
            if (String.IsNullOrEmpty(id) && auto == null) return null;
            if (String.IsNullOrEmpty(id))
                return new ServerNode()
                {
                    name = autoDetect,
                    services = auto.urls
                };
            if (nodes == null) return null;

            foreach (var node in nodes)
            {
                if (node.id == id)
                    return new ServerNode()
                    {
                        id = node.id,
                        name = node.name,
                        services = node.urls
                    };
            }
            return null;
        }

        public ServerNode GetServerInfoByName(string name)
        {
            if (name == autoDetect && auto == null) return null;
            if (name == autoDetect)
                return new ServerNode()
                {
                    name = autoDetect,
                    services = auto.urls
                };

            if (nodes == null) return null;

            foreach(var node in nodes)
            {
                if (node.name == name)
                    return new ServerNode()
                    {
                        id = node.id,
                        name = node.name,
                        services = node.urls
                    };
            }
            return null;
        }
    }
}
