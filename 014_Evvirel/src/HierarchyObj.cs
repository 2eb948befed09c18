/*
 * Groups chosen model objects under their assemblies. Each Add call looks at an assembly's main
 * part and secondaries and keeps those whose IDs are in the given set. It removes each kept ID
 * from that caller-owned set and records the assembly only if at least one object was kept.
 * Because IDs leave the set, later Add calls that share it cannot claim the same object again.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Tekla.Structures.Model;

namespace Evvirel
{
    public class HierarchyObj
    {
        public Dictionary<Assembly, List<ModelObject>> Assemblies { get; } = new Dictionary<Assembly, List<ModelObject>>();


        public HierarchyObj(Assembly assembly, HashSet<int> modelIds)
        {
            Add(assembly, modelIds);
        }

        public bool IsEmpty()
        {
            return Assemblies.Count == 0;
        }

        /// <summary>
        /// Returns the live dictionary behind Assemblies rather than a copy, so changes made by the
        /// caller show up here too.
        /// </summary>
        public Dictionary<Assembly, List<ModelObject>> GetAssemblies()
        {
            return Assemblies;
        }
        public void Add(Assembly assembly, HashSet<int> modelIds)
        {
            ModelObject assemblyMainPart = assembly.GetMainPart();
            ArrayList assemblySecondaries = assembly.GetSecondaries();
            List<ModelObject> childModobs = new List<ModelObject>();

            if (assemblyMainPart != null && modelIds.Contains(assemblyMainPart.Identifier.ID))
            {
                modelIds.Remove(assemblyMainPart.Identifier.ID);
                childModobs.Add(assemblyMainPart);
            }

            foreach (Tekla.Structures.Model.ModelObject item in assemblySecondaries)
            {
                if (modelIds.Contains(item.Identifier.ID))
                {
                    modelIds.Remove(item.Identifier.ID);
                    childModobs.Add(item);
                }
            }

            if (childModobs.Count > 0)
            {
                // Dictionary.Add throws if the dictionary already holds this assembly as a key.
                Assemblies.Add(assembly, childModobs);
            }
        }
    }
}
