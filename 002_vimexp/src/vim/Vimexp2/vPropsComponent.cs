/*
 * Holds a properties component: numbered group/key/value entries, plus string-pair entries that
 * feed a hash-derived id. Save turns Props into key/value pairs on the Component record it adds,
 * and RecomputeGuid rebuilds the id from Props2 and the parent's Id.
 */
namespace vim.Vimexp2
{
    using System;
    using System.Collections.Generic;
    using amazon.lib;
    using ralveto;
    using vimexp;
    using Guid = vimexp.Guid;

    /// <summary>
    /// Group and Key travel with each entry but are not written by Save.
    /// </summary>
    public struct GroupKeyValue
    {
        public uint Group;
        public uint Key;
        public uint Value;

        public GroupKeyValue(uint group, uint key, uint value)
        {
            Group = group;
            Key = key;
            Value = value;
        }
    }

    public class vProp_Component : IVIMEXP_Object, IComponent
    {
        public VIMEXP_TYPE VIMEXP_object_type => VIMEXP_TYPE.PROP_COMPONENT;

        public ushort VIMEXP_object_version => 1;

        public SceneObject m_Object { get; set;  }

        public Guid Id
        {
            get => data.id;

            set => data.id = value;
        }

        private static readonly Guid parentPropsGuid = vimexp.Utils.LongToGUID(Hash.Long("ParentPropComp", 0), 0);

        public Component data = new Component { type = vimexp.ComponentType.PROPS };
        /// <summary>
        /// Iterates in ascending key order, so saved props come out sorted; Add with an existing
        /// key throws, while the indexer replaces the entry.
        /// </summary>
        public System.Collections.Generic.SortedDictionary<uint, GroupKeyValue> Props = new
            System.Collections.Generic.SortedDictionary<uint, GroupKeyValue>();
        /// <summary>
        /// Ordered by KVCompaper, so CalculateGuid hashes entries in a fixed order that does not
        /// depend on insertion order.
        /// </summary>
        protected System.Collections.Generic.SortedDictionary<KeyValuePair<string, string>, string> Props2 =
            new SortedDictionary<KeyValuePair<string, string>, string>(new KVCompaper());


        public Vimexp2.ComponentType ComponentType => Vimexp2.ComponentType.Properties;

        /// <summary>
        /// Compares ordinally by Key and then by Value; for example ("a","z") sorts before
        /// ("b","a").
        /// </summary>
        private class KVCompaper : IComparer<KeyValuePair<string, string>>
        {
            public int Compare(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                int res = String.CompareOrdinal(a.Key, b.Key);
                if (res == 0)
                {
                    return String.CompareOrdinal(a.Value, b.Value);
                }
                return res;
            }
        }



        IComponent parent;
        /// <summary>
        /// Setting Parent stores the parent's Id in data.parent_id, or an empty Guid for null; no
        /// list of past parents is kept.
        /// </summary>
        public IComponent Parent
        {
            get => this.parent;

            set
            {
                parent = value;
                data.parent_id = value == null ? new Guid() : value.Id;
            }
        }

        public List<vProp_Component> Childs { get; set; }

        /// <summary>
        /// Hashes each Props2 key pair and its value in sorted order. With a parent, the parent's
        /// Id bytes are hashed as well and the result goes straight into data.id.lo; in both
        /// branches hi is cleared last.
        /// </summary>
        protected void CalculateGuid()
        {
            var hash = Hash.Reset();
            foreach (var p in this.Props2)
            {
                hash.Update(p.Key.Key);
                hash.Update(p.Key.Value);
                hash.Update(p.Value);
            }
            if (this.Parent != null)
            {
                hash.Update<byte>(this.Parent.Id.ToByteArray());
                this.data.id.lo = hash.Get();
            }
            else
            {
                Id = vimexp.Utils.LongToGUID(hash.Get(), 0);
            }
            this.data.id.hi = 0;
        }

        

        public bool Save(System.IO.BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.components == null)
                {
                    sceneDef.components = new List<Component>();
                }

                // Each entry of Props is written under its key with its value; the string pairs in
                // Props2 only feed the id.
                data.props = new List<EntryUIntUInt>();
                foreach (var p in Props)
                    data.props.Add(new EntryUIntUInt { key = p.Key, value = p.Value.Value });
                sceneDef.components.Add(data);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Call after Props2 and Parent are set, since both feed the id.
        /// </summary>
        public void RecomputeGuid()
        {
            CalculateGuid();
        }
    }
}
