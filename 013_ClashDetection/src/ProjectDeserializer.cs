/*
 * Opens a project from a path, builds a SceneBuilder over it, makes that builder the shared
 * instance, and loads all of its content before any caller can use it. After construction, callers
 * can select everything in every cad or compare two loaded projects. GetDifferences returns
 * readable difference strings lazily. Dispose closes the builder.
 */
using System;
using System.Collections.Generic;
using ralveto;
using amazon.lib;

public sealed partial class SceneBuilder
{
    public partial class ProjectDeserializer: IDisposable
    {
        public ProjectDeserializer( string path )
        {
            this.path = path;

            var project = amazon.lib.RevisionControl.OpenProject( new ProjectReference( null, path, null ), true, false );
            builder = new SceneBuilder();
            builder.Open( project );

            // Publishes the builder as the static SceneBuilder.Instance, so constructing a second
            // deserializer replaces the first one's builder there; Dispose does not clear it.
            SceneBuilder.Instance = builder;

            var cads_count = builder.cads;
            // Loads in parent-before-child order: each cad, then each of its parts, then each
            // part's fragments, which receive their owning cadPart.
            foreach( var cad in cads_count )
            {
                cad.Load();

                var cadParts_count = cad.cadParts;
                foreach( var cadPart in cadParts_count )
                {
                    cadPart.Load();

                    var fragments_count = cadPart.fragments;
                    foreach( var fragment in fragments_count )
                    {
                        fragment.Load(cadPart, true);
                    }
                }
            }

            // The cad list is captured only after every load has finished.
            cads = builder.cads;
        }

        public void SelectAllInAllCads()
        {
            cads.ForEach(cad =>
            {
                // Marks the whole index range from 0 to int.MaxValue as selected in both the flat
                // and hierarchy state sets, incrementing each set's revision right after its
                // change.
                cad.dbc.IsSelectedStates.Set(0, int.MaxValue, true);
                cad.dbc.IsSelectedStates.IncRevision();
                cad.dbc.IsSelectedStatesInHierarchy.Set(0, int.MaxValue, true);
                cad.dbc.IsSelectedStatesInHierarchy.IncRevision();
            });
        }

        public void Dispose()
        {
            builder.Close();
        }

        public static IEnumerable<string> GetDifferences(ProjectDeserializer p1, ProjectDeserializer p2)
        {
            string differenceComment;
            // When the null check reports a decision, its optional message is the only output and
            // the comparison ends there.
            if(CheckNullReferences(p1.cads, p2.cads, "cads", out differenceComment))
            {
                if(differenceComment!=null)
                    yield return differenceComment;
                yield break;
            }

            // With 2 and 3 cads this yields "1. cads count == 2; 2. cads count == 3" and stops
            // without comparing any cad.
            if(p1.cads.Count != p2.cads.Count)
            {
                yield return string.Format("1. cads count == {0}; ", p1.cads.Count) +
                    string.Format("2. cads count == {0}", p2.cads.Count);
                yield break;
            }

            int cadsCount = p1.cads.Count;
            // Cads are paired by list position and compared under a path prefix such as "cads[0]".
            for(int i = 0; i < cadsCount; i++)
            {
                var cad_p1 = p1.cads[i];
                var cad_p2 = p2.cads[i];

                foreach(var difference in GetDifferences(cad_p1, cad_p2, string.Format("cads[{0}]", i)))
                    yield return difference;
            }
        }

        private readonly string path;
        private readonly List<Cad> cads;
        private readonly SceneBuilder builder;
    }
}
