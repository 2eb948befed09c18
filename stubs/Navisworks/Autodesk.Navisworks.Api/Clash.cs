// Stand-in for Navisworks Clash Detective (Autodesk.Navisworks.Api.Clash): the document's clash tests; running a
// test reports each pair of geometry items of its two selections whose bounding boxes overlap (within the
// test's tolerance) as a new clash result.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }

    public class ClashSelection
    {
        public ModelItemCollection Selection { get; } = new ModelItemCollection();
    }

    public class ClashTest : GroupItem
    {
        public ClashSelection SelectionA { get; } = new ClashSelection();
        public ClashSelection SelectionB { get; } = new ClashSelection();
        public double Tolerance { get; set; }
        /// <summary>
        /// This stub always reports false, even after the test is removed, while Navisworks reports
        /// true once the object has been disposed.
        /// </summary>
        public bool IsDisposed => false;
        public override GroupItem CreateNewInstance() => new ClashTest();
    }

    public class ClashResultGroup : GroupItem
    {
        public ClashResultStatus Status { get; set; } = ClashResultStatus.New;
        public string AssignedTo { get; set; }
        public override GroupItem CreateNewInstance() => new ClashResultGroup();
        public BoundingBox3D BoundingBox => Children.OfType<ClashResult>().Aggregate(BoundingBox3D.Empty, (b, r) => b.Extend(r.BoundingBox));
    }

    public class ClashResult : SavedItem
    {
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }
        public ClashResultStatus Status { get; set; } = ClashResultStatus.New;
        public string AssignedTo { get; set; }
        public Point3D Center { get; set; }
        public double Distance { get; set; }
        public BoundingBox3D BoundingBox { get; set; }
        public DateTime? CreatedTime { get; set; } = DateTime.Now;
    }

    public class DocumentClashTests
    {
        public SavedItemCollection Tests { get; } = new SavedItemCollection(null);

        public void TestsAddCopy(ClashTest test) => Tests.Add(test.CreateCopy());
        public void TestsRemove(SavedItem test) => Tests.Remove(test);
        public SavedItem ResolveGuid(Guid guid) => Find(Tests, guid);

        static SavedItem Find(IEnumerable<SavedItem> items, Guid guid)
        {
            foreach (var i in items)
            {
                if (i.Guid == guid) return i;
                if (i is GroupItem g && Find(g.Children, guid) is SavedItem found) return found;
            }
            return null;
        }

        /// <summary>Puts a copy of <paramref name="item"/> at <paramref name="index"/> among the children of <paramref name="parent"/>.</summary>
        public void TestsInsertCopy(GroupItem parent, int index, SavedItem item)
        {
            var copy = item.CreateCopy();
            copy.Parent = parent;
            parent.Children.Insert(index, copy);
        }

        public void TestsMove(GroupItem oldParent, int oldIndex, GroupItem newParent, int newIndex)
        {
            var item = oldParent.Children[oldIndex];
            oldParent.Children.RemoveAt(oldIndex);
            item.Parent = newParent;
            newParent.Children.Insert(newIndex, item);
        }

        public void TestsEditResultStatus(SavedItem result, ClashResultStatus status)
        {
            if (result is ClashResult r) r.Status = status;
            else if (result is ClashResultGroup g) g.Status = status;
        }

        public void TestsEditResultAssignedTo(SavedItem result, string assignedTo)
        {
            if (result is ClashResult r) r.AssignedTo = assignedTo;
            else if (result is ClashResultGroup g) g.AssignedTo = assignedTo;
        }

        public void TestsEditResultComments(SavedItem result, CommentCollection comments) => result.Comments.CopyFrom(comments.ToList());

        /// <summary>Runs the test: its results become the overlapping pairs of geometry items; a pair that was already
        /// reported keeps its result (status, assignee, comments), wherever it was filed.</summary>
        public void TestsRunTest(ClashTest test)
        {
            var old = test.Children.SelectMany(c => c is ClashResultGroup g ? g.Children.OfType<ClashResult>() : new[] { c as ClashResult })
                .Where(r => r != null).ToDictionary(r => (r.Item1, r.Item2));
            test.Children.Clear();
            var a = test.SelectionA.Selection.SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).Distinct().ToList();
            var b = test.SelectionB.Selection.SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).Distinct().ToList();
            var seen = new HashSet<(ModelItem, ModelItem)>();
            int n = 0;
            foreach (var i1 in a)
                foreach (var i2 in b)
                {
                    if (i1 == i2 || seen.Contains((i2, i1))) continue;
                    var b1 = i1.Geometry.BoundingBox;
                    var b2 = i2.Geometry.BoundingBox;
                    var t = test.Tolerance;
                    var min = new Point3D(Math.Max(b1.Min.X, b2.Min.X), Math.Max(b1.Min.Y, b2.Min.Y), Math.Max(b1.Min.Z, b2.Min.Z));
                    var max = new Point3D(Math.Min(b1.Max.X, b2.Max.X), Math.Min(b1.Max.Y, b2.Max.Y), Math.Min(b1.Max.Z, b2.Max.Z));
                    // Here the tolerance lets separated boxes count as clashing. For example, X
                    // ranges 0–1 and 1.05–2 give min 1.05 and max 1, and are reported once
                    // Tolerance is at least 0.05. In a Navisworks hard test, the tolerance instead
                    // drops penetrations smaller than it.
                    if (min.X > max.X + t || min.Y > max.Y + t || min.Z > max.Z + t) continue;
                    seen.Add((i1, i2));
                    if (old.TryGetValue((i1, i2), out var kept)) { test.Children.Add(kept); n++; continue; }
                    var box = new BoundingBox3D(min, max);
                    test.Children.Add(new ClashResult { DisplayName = "Clash" + (++n), Item1 = i1, Item2 = i2, BoundingBox = box, Center = box.Center, Distance = -Math.Min(max.X - min.X, Math.Min(max.Y - min.Y, max.Z - min.Z)) });
                }
        }
    }

    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }

    public static class DocumentExtensions
    {
        /// <summary>The document's Clash Detective part (present once the host's Clash Detective is loaded).</summary>
        public static DocumentClash GetClash(this Document document)
        {
            if (!document.Parts.TryGetValue(typeof(DocumentClash), out var c))
                document.Parts[typeof(DocumentClash)] = c = new DocumentClash();
            return (DocumentClash)c;
        }
    }
}
