/*
 * Builds one IFC surface-style chain for a surface colour, a diffuse colour and a transparency,
 * and attaches it to geometry. The constructor creates the chain inside-out: an IFCSTYLEDITEM
 * whose Styles hold an IFCPRESENTATIONSTYLEASSIGNMENT, whose Styles hold a two-sided
 * IFCSURFACESTYLE, whose Styles hold an IFCSURFACESTYLERENDERING pointing at two IFCCOLOURRGB
 * instances. The whole chain is created once per IfcColors object, and Apply only links its styled
 * item to an instance.
 */
using IfcEngine;
using vim;

namespace ExportToIFC
{
    public class IfcColors
    {
        private readonly long _model;
        private readonly Color _clrSurface;
        private readonly Color _clrDiffuse;
        /// <summary>
        /// Not readonly because it is passed by ref to sdaiPutAttrBN, which C# does not allow for a
        /// readonly field outside the constructor.
        /// </summary>
        private double _dTransparency;
        private readonly long _ifcStyledItem;
        public IfcColors(long model, Color clrSurface, Color clrDiffuse, double dTransparency)
        {
            _model = model;
            _clrSurface = clrSurface;
            _clrDiffuse = clrDiffuse;
            _dTransparency = dTransparency;
            // The style name is built from the diffuse colour only; the surface colour and
            // transparency do not appear in it.
            _ifcStyledItem = CreateStyledItem($"Color diffuse R={clrDiffuse.r} G={clrDiffuse.g} B={clrDiffuse.b}");
        }

        public void Apply(long ifcInstance)
        {
            // Item holds a single instance, so a later Apply re-points the same styled item rather
            // than styling a second instance.
            x86_64.sdaiPutAttrBN(_ifcStyledItem, "Item", x86_64.sdaiINSTANCE, ifcInstance);
        }
        private long CreateStyledItem(string surfaceStyleName)
        {
            long ifcStyledItem = x86_64.sdaiCreateInstanceBN(_model, "IFCSTYLEDITEM");

            // Each level is created before its parent's Styles aggregate, then appended to it, so
            // the chain is complete when the constructor returns.
            long ifcPresentationStyleAssignment = CreatePresentationStyleAssignment(surfaceStyleName);
            long presentationStyles = x86_64.sdaiCreateAggrBN(ifcStyledItem, "Styles");
            x86_64.sdaiAppend(presentationStyles, x86_64.sdaiINSTANCE, ifcPresentationStyleAssignment);

            return ifcStyledItem;
        }

        private long CreatePresentationStyleAssignment(string surfaceStyleName)
        {
            long ifcPresentationStyleAssignment = x86_64.sdaiCreateInstanceBN(_model, "IFCPRESENTATIONSTYLEASSIGNMENT");

            long ifcSurfaceStyle = CreateSurfaceStyle(surfaceStyleName);
            long presentationStyles = x86_64.sdaiCreateAggrBN(ifcPresentationStyleAssignment, "Styles");
            x86_64.sdaiAppend(presentationStyles, x86_64.sdaiINSTANCE, ifcSurfaceStyle);

            return ifcPresentationStyleAssignment;
        }

        private long CreateSurfaceStyle(string surfaceStyleName)
        {
            long ifcSurfaceStyle = x86_64.sdaiCreateInstanceBN(_model, "IFCSURFACESTYLE");
            x86_64.sdaiPutAttrBN(ifcSurfaceStyle, "Name", x86_64.sdaiSTRING, surfaceStyleName);
            // BOTH makes the style apply to both sides of each face.
            x86_64.sdaiPutAttrBN(ifcSurfaceStyle, "Side", x86_64.sdaiENUM, "BOTH");

            long ifcSurfaceStyleRendering = CreateSurfaceStyleRendering();
            long surfaceStyles = x86_64.sdaiCreateAggrBN(ifcSurfaceStyle, "Styles");
            x86_64.sdaiAppend(surfaceStyles, x86_64.sdaiINSTANCE, ifcSurfaceStyleRendering);
            return ifcSurfaceStyle;
        }

        private long CreateSurfaceStyleRendering()
        {
            long ifcSurfaceRendering = x86_64.sdaiCreateInstanceBN(_model, "IFCSURFACESTYLERENDERING");

            long ifcSurfaceColour = CreateColourRgb(_clrSurface);
            x86_64.sdaiPutAttrBN(ifcSurfaceRendering, "SurfaceColour", x86_64.sdaiINSTANCE, ifcSurfaceColour);

            long ifcDiffuseColour = CreateColourRgb(_clrDiffuse);
            x86_64.sdaiPutAttrBN(ifcSurfaceRendering, "DiffuseColour", x86_64.sdaiINSTANCE, ifcDiffuseColour);

            // The transparency is written as given, with no conversion or range check here.
            x86_64.sdaiPutAttrBN(ifcSurfaceRendering, "Transparency", x86_64.sdaiREAL, ref _dTransparency);

            return ifcSurfaceRendering;
        }

        private long CreateColourRgb(Color color)
        {
            long ifcColourRgb = x86_64.sdaiCreateInstanceBN(_model, "IFCCOLOURRGB");
            // A local double is needed because the engine call takes the value by ref. It is
            // reused for all three channels, each written before the next assignment.
            double tmp = color.r;
            x86_64.sdaiPutAttrBN(ifcColourRgb, "Red", x86_64.sdaiREAL, ref tmp);
            tmp = color.g;
            x86_64.sdaiPutAttrBN(ifcColourRgb, "Green", x86_64.sdaiREAL, ref tmp);
            tmp = color.b;
            x86_64.sdaiPutAttrBN(ifcColourRgb, "Blue", x86_64.sdaiREAL, ref tmp);
            return ifcColourRgb;
        }
    }
}
