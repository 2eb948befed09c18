/*
 * Holds small settings records for level, grid and zone options: the level and zone models carry
 * only references and a flag, while the grid model adds value equality over its flag, its
 * proximity value and its list of links.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Project.Props5;

namespace project.settings
{
    public struct LevelModel
    {
        public EntityIdNamed LinkIdNamed { get; set; }
        public bool IsUseLevelAbovePoint { get; set; }
    }

    public struct GridModels : IEquatable<GridModels>
    {
        public List<EntityIdNamed> LinkIdNameds { get; set; }
        public bool IsStoreGridIntersectionsInProximity { get; set; }
        public float ProximityOfGridIntersections { get; set; }

        /// <summary>
        /// Compares the two scalar fields first, then the link lists. The scalars use exact
        /// equality, so a proximity of 0.5f against 0.50001f makes the models unequal.
        /// </summary>
        public bool Equals(GridModels other)
        {
            if (this.IsStoreGridIntersectionsInProximity != other.IsStoreGridIntersectionsInProximity)
                return false;

            if (this.ProximityOfGridIntersections != other.ProximityOfGridIntersections)
                return false;

            // A null list and an empty list count as equal: this list null with the other holding
            // zero items gives true, while null against a list of one item gives false.
            if(this.LinkIdNameds == null)
                return other.LinkIdNameds == null || other.LinkIdNameds.Count == 0;

            if (other.LinkIdNameds == null)
                return this.LinkIdNameds == null || this.LinkIdNameds.Count == 0;

            // Lists are compared element by element in order, so the same links in a different
            // order make the models unequal.
            if (this.LinkIdNameds.Count != other.LinkIdNameds.Count)
                return false;

            var count = this.LinkIdNameds.Count;
            for (int i = 0; i < count; i++)
            {
                if (!this.LinkIdNameds[i].Equals(other.LinkIdNameds[i]))
                    return false;
            }

            return true;
        }
    }

    public struct ZonesModel
    {
        public ralveto.Project.Props5.Search.SetRef SearchSetRef { get; set; }
    }
}
