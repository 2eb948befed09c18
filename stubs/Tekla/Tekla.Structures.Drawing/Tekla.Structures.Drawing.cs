// Stand-in for the Tekla Structures API assembly Tekla.Structures.Drawing (no Tekla here): the
// model's drawings as the host lists them, each with its sheet and the views placed on it; opening,
// updating and closing a drawing only marks it (the active one is handed on to the printer stand-in).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public enum DrawingUpToDateStatus { DrawingIsUpToDate, PartsWereModified, NumberingChanged }

    public enum AutoSizeOptions { AutoSizeWithStandardPaperSizesOnly, AutoSize, NoAutoSize }

    public class Layout
    {
        public AutoSizeOptions AutoSizeOptions { get; set; } = AutoSizeOptions.AutoSize;
    }

    public class RectangleBoundingBox
    {
        public Point LowerLeft { get; set; } = new Point();
        public Point UpperRight { get; set; } = new Point();
        public double Width => UpperRight.X - LowerLeft.X;
        public double Height => UpperRight.Y - LowerLeft.Y;
    }

    public class DrawingObjectEnumerator : IEnumerator
    {
        readonly List<ContainerView> items;
        int index = -1;
        internal DrawingObjectEnumerator(IEnumerable<ContainerView> items) { this.items = items.ToList(); }
        public object Current => index >= 0 && index < items.Count ? items[index] : null;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public int GetSize() => items.Count;
    }

    // A frame on the sheet (the sheet itself is one): its origin and size in paper millimetres.
    public class ContainerView
    {
        public Point Origin { get; set; } = new Point();
        public double Width { get; set; }
        public double Height { get; set; }
        public List<ContainerView> Views { get; } = new List<ContainerView>();

        public DrawingObjectEnumerator GetAllViews() => new DrawingObjectEnumerator(Views);

        public RectangleBoundingBox GetAxisAlignedBoundingBox() =>
            new RectangleBoundingBox { LowerLeft = new Point(Origin), UpperRight = Origin + new Point(Width, Height, 0) };
    }

    public class ViewAttributes
    {
        public double Scale { get; set; } = 1;
    }

    // A model view placed on the sheet.
    public class View : ContainerView
    {
        public ViewAttributes Attributes { get; set; } = new ViewAttributes();
        public Vector FrameOrigin { get; set; } = new Vector();
        public Point ExtremaCenter { get; set; } = new Point();
        public CoordinateSystem DisplayCoordinateSystem { get; set; } = new CoordinateSystem();
        public CoordinateSystem ViewCoordinateSystem { get; set; } = new CoordinateSystem();
        public AABB RestrictionBox { get; set; } = new AABB();
    }

    public class Drawing
    {
        public string Mark { get; set; } = "";
        public string Name { get; set; } = "";
        public string Title1 { get; set; } = "";
        public Layout Layout { get; set; } = new Layout();
        public DrawingUpToDateStatus UpToDateStatus { get; set; }
        public ContainerView Sheet { get; set; } = new ContainerView { Width = 841, Height = 594 };

        public ContainerView GetSheet() => Sheet;
    }

    public class DrawingEnumerator : IEnumerator
    {
        readonly List<Drawing> items;
        int index = -1;
        internal DrawingEnumerator(IEnumerable<Drawing> items) { this.items = items.ToList(); }
        public Drawing Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public int GetSize() => items.Count;
    }

    public class DrawingHandler
    {
        // The drawings of the open model.
        public static readonly List<Drawing> Drawings = new List<Drawing>();
        static Drawing active;

        public DrawingEnumerator GetDrawings() => new DrawingEnumerator(Drawings);
        public Drawing GetActiveDrawing() => active;
        public bool SetActiveDrawing(Drawing drawing, bool visible) { active = drawing; Publish(); return true; }
        public bool CloseActiveDrawing() { bool was = active != null; active = null; Publish(); return was; }

        // The printer that Tekla starts (stubs/Tekla/DPMPrinter) prints the active drawing: it is handed on in the
        // environment the printer inherits, as its title, its sheet's size and its views' frames (mm, one line each).
        static void Publish()
        {
            string text = null;
            if (active != null)
            {
                var lines = new List<string> { string.Format(CultureInfo.InvariantCulture, "{0} - {1}\t{2}\t{3}", active.Name, active.Title1, active.Sheet.Width, active.Sheet.Height) };
                foreach (var view in active.Sheet.Views.OfType<View>())
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}", view.Origin.X + view.FrameOrigin.X, view.Origin.Y + view.FrameOrigin.Y, view.Width, view.Height));
                text = string.Join("\n", lines);
            }
            System.Environment.SetEnvironmentVariable("TEKLA_ACTIVE_DRAWING", text);
        }
        public bool UpdateDrawing(Drawing drawing) { drawing.UpToDateStatus = DrawingUpToDateStatus.DrawingIsUpToDate; return true; }
    }
}
