/*
 * Holds small geometry and building-reference types. A line segment is kept in both endpoint and
 * centre-extent form. Level and grid records remember their definition values so they can be moved
 * into absolute scene coordinates, and a record holds the crossing point of two grids.
 */
using amazon.lib;
using System;
using iGUI;
using UnityEngine;
using vim;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Center is the midpoint, Direction the unit vector from P0 to P1, and Extent half the length.
    /// For example, (0,0,0) to (2,0,0) gives Center (1,0,0), Direction (1,0,0) and Extent 1.
    /// </summary>
    public struct Segment3
    {
        public Vector3 P0, P1;
        public Vector3 Center, Direction;
        public float Extent;

        public Segment3(Vector3 p0, Vector3 p1)
        {
            P0 = p0;
            P1 = p1;
            Center = .5f * (P0 + P1);
            Direction = P1 - P0;
            Extent = .5f * Direction.magnitude;
            // Normalized only after Extent is taken from the raw length; for a zero-length segment
            // Unity leaves Direction as the zero vector.
            Direction.Normalize();
        }

        /// <summary>
        /// Rebuilds P0 and P1 from Center, Extent and Direction after those fields are changed
        /// directly.
        /// </summary>
        public void ComputeEndPoints()
        {
            P0 = Center - Extent * Direction;
            P1 = Center + Extent * Direction;
        }

        public Vector3 Line_Origin { get { return Center; } }
        public Vector3 Line_Direction { get { return Direction; } }
    }

    public class LevelMem : LevelDef
    {
        /// <summary>
        /// Definition values are kept so ToAbs can run repeatedly without applying offsets twice.
        /// </summary>
        private readonly float OriginalElevation;
        private readonly float OriginalOffsetToBase;
        public ralveto.Project.Props5.EntityID LinkEntityId { get; private set; }

        /// <summary>
        /// For example, an original elevation of 3 with a transform origin y of 10 gives 13;
        /// offsetToBase drops by the scene elevation.
        /// </summary>
        public void ToAbs(Transform_d transform, double sceneElevation)
        {
            elevation = this.OriginalElevation + (float)transform.Orig.y;
            offsetToBase = this.OriginalOffsetToBase - (float)sceneElevation;
        }

        /// <summary>
        /// Identity is the linked entity plus the level id, matching GetHashCode; SameAs is the
        /// looser name-and-elevation comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            LevelMem mem;
            if ((mem = obj as LevelMem) != null)
            {
                if(LinkEntityId.Equals(mem.LinkEntityId))
                {
                    return id == mem.id;
                }
            }
            return false;
        }

        public bool SameAs(LevelMem other)
        {
            return other != null && name == other.name && Mathf.Approximately(elevation, other.elevation);
        }

        public override int GetHashCode()
        {
            return 1009 * LinkEntityId.GetHashCode() + id.GetHashCode();
        }

        public LevelMem(ralveto.Project.Props5.EntityID LinkEntityId, LevelDef LevelDef)
        {
            this.LinkEntityId = LinkEntityId;
            this.name = LevelDef.name;
            this.elevation = LevelDef.elevation;
            this.offsetToBase = LevelDef.offsetToBase;
            this.offsetToSurvey = LevelDef.offsetToSurvey;
            this.id = LevelDef.id;

            this.OriginalElevation = LevelDef.elevation;
            this.OriginalOffsetToBase = LevelDef.offsetToBase;
        }
    }

    public class GridMem : GridDef
    {
        private readonly vim.Vector3 start0;
        private readonly vim.Vector3 end0;
        public ralveto.Project.Props5.EntityID LinkEntityId { get; private set; }

        /// <summary>
        /// A null transform leaves start and end as they are; otherwise both are recomputed from
        /// the untransformed start0 and end0.
        /// </summary>
        public void ToAbs(Transform_d transform)
        {
            if(transform == null)
            {
                return;
            }
            start = transform.TransformPoint(start0);
            end = transform.TransformPoint(end0);
        }

        public GridMem(ralveto.Project.Props5.EntityID LinkEntityId, GridDef gr)
        {
            this.LinkEntityId = LinkEntityId;

            start0 = gr.start;
            end0 = gr.end;
            start = new vim.Vector3() { x = gr.start.x, y = gr.start.y, z = gr.start.z };
            end = new vim.Vector3() { x = gr.end.x, y = gr.end.y, z = gr.end.z };

            this.name = gr.name;
        }
    }

    public class GridIntersection
    {
        public SGridPair GridPair;
        public Vector2 Intersection;
        public Vector3 GridDir1, GridDir2;

        public GridIntersection(SGridPair pair, Vector2 intersection, Vector3 gridDir1, Vector3 gridDir2)
        {
            GridPair = pair;
            Intersection = intersection;
            GridDir1 = gridDir1;
            GridDir2 = gridDir2;
        }
    }
}
