// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors and Autodesk.AutoCAD.Runtime (acdbmgd): colours by index
// (the AutoCAD Color Index palette, computed), by layer, by block or true colour; the command attribute.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte { ByAci = 195, ByBlock = 193, ByColor = 194, ByLayer = 192, ByPen = 196, Foreground = 197, None = 200 }

    public struct EntityColor
    {
        readonly ColorMethod method;
        readonly short index;
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>In AutoCAD this constructor takes a packed method/colour value; 0 is "by layer".</summary>
        public EntityColor(int value) : this(ColorMethod.ByLayer, 256, 0, 0, 0) { }
        public EntityColor(byte red, byte green, byte blue) : this(ColorMethod.ByColor, 0, red, green, blue) { }
        public EntityColor(ColorMethod method, short index) : this(method, index, 0, 0, 0) { }
        EntityColor(ColorMethod method, short index, byte r, byte g, byte b) { this.method = method == 0 ? ColorMethod.ByLayer : method; this.index = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod => method == 0 ? ColorMethod.ByLayer : method;
        public short ColorIndex => ColorMethod == ColorMethod.ByLayer ? (short)256 : ColorMethod == ColorMethod.ByBlock ? (short)0 : index;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
    }

    public sealed class Color
    {
        public EntityColor EntityColor { get; }
        Color(EntityColor c) { EntityColor = c; }
        public static Color FromColorIndex(ColorMethod method, short index) => new Color(new EntityColor(method, index));
        public static Color FromRgb(byte r, byte g, byte b) => new Color(new EntityColor(r, g, b));
        public static Color FromEntityColor(EntityColor c) => new Color(c);
        public ColorMethod ColorMethod => EntityColor.ColorMethod;
        public short ColorIndex => EntityColor.ColorIndex;
        public bool IsByAci => EntityColor.IsByAci;
        public bool IsByLayer => EntityColor.IsByLayer;
        public bool IsByBlock => EntityColor.IsByBlock;
        public bool IsByColor => EntityColor.IsByColor;
        /// <summary>The RGB value: true colours as set, index colours through the ACI palette, by-layer/by-block as white.</summary>
        public System.Drawing.Color ColorValue => IsByColor ? System.Drawing.Color.FromArgb(EntityColor.Red, EntityColor.Green, EntityColor.Blue)
            : IsByAci ? Aci(EntityColor.ColorIndex) : System.Drawing.Color.White;
        public override string ToString() => IsByColor ? $"{EntityColor.Red},{EntityColor.Green},{EntityColor.Blue}" : ColorIndex.ToString();

        /// <summary>
        /// The AutoCAD Color Index: 1-9 are named colours, 10-249 run over 24 hues (15 degrees apart) in five
        /// shades each, full and pale, and 250-255 are greys.
        /// </summary>
        static System.Drawing.Color Aci(short i)
        {
            switch (i)
            {
                case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
                case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
                case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
            }
            if (i >= 10 && i <= 249)
            {
                double hue = (i / 10 - 1) * 15.0, value = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[(i % 10) / 2], sat = i % 2 == 0 ? 1.0 : 0.5;
                double c = value * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
                double r, g, b;
                if (hue < 60) { r = c; g = x; b = 0; } else if (hue < 120) { r = x; g = c; b = 0; } else if (hue < 180) { r = 0; g = c; b = x; }
                else if (hue < 240) { r = 0; g = x; b = c; } else if (hue < 300) { r = x; g = 0; b = c; } else { r = c; g = 0; b = x; }
                return System.Drawing.Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
            }
            if (i >= 250 && i <= 255)
            {
                int v = 51 + (i - 250) * 204 / 5;
                return System.Drawing.Color.FromArgb(v, v, v);
            }
            return System.Drawing.Color.FromArgb(255, 255, 255);
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoBlockEditor = 0x2000000 }

    /// <summary>Marks a method that AutoCAD registers as a command under GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    }

    /// <summary>The class AutoCAD creates and initializes when it loads a .NET plug-in.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public class RXObject : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Does nothing in this stub, while in AutoCAD disposing the wrapper releases the native
        /// object it holds.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class Exception : System.Exception
    {
        /// <summary>
        /// Carries only a message in this stub, while AutoCAD's exception is built from an
        /// ErrorStatus code and exposes it.
        /// </summary>
        public Exception(string message) : base(message) { }
    }
}
