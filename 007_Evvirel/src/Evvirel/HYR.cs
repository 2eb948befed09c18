/*
 * Turns a JSON node and every nested "child" entry into a tree of HYR objects, copying name, type
 * and uuid at each level.
 */
using System.Collections.Generic;
using LitJson;

namespace Evvirel
{
    public class HYR
    {
        public string name;
        public int wType; //тип элемента
        public string uuid;
        public List<HYR> m_child;
        public List<Mesh> m_meshes;

        public HYR(JsonData jHYR)
        {
            this.name = (string)jHYR["name"];
            this.wType = (int)jHYR["type"];
            this.uuid = (string)jHYR["uuid"];

            this.m_child = new List<HYR>(); //если у блока есть дети
            this.m_meshes = new List<Mesh>();

            // Each child builds its own subtree before it is appended, so the tree depth follows
            // the JSON nesting; m_meshes is left empty here.
            for (int i = 0; i < jHYR["child"].Count; i++)
            {
                HYR child = new HYR(jHYR["child"][i]);
                this.m_child.Add(child);
            }
        }
    }
}
