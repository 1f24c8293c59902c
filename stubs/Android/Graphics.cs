// Stand-in for Android: graphics (Android.Graphics, Android.Graphics.Drawables, and ColorStateList) — colours, typefaces, paths, the drawables views keep as backgrounds, tint lists; nothing is drawn.
namespace Android.Graphics
{
    /// <summary>An ARGB colour; converts to the packed int Android APIs take.</summary>
    public readonly struct Color : IEquatable<Color>
    {
        readonly int _argb;
        public Color(int argb) => _argb = argb;
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) => _argb = (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);
        public static Color Argb(int alpha, int red, int green, int blue) => new(red, green, blue, alpha);
        public static Color Rgb(int red, int green, int blue) => new(red, green, blue);
        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;
        public int ToArgb() => _argb;
        public static implicit operator int(Color c) => c._argb;
        public static Color White => new(unchecked((int)0xFFFFFFFF));
        public static Color Black => new(unchecked((int)0xFF000000));
        public static Color Transparent => new(0);
        public bool Equals(Color other) => _argb == other._argb;
        public override bool Equals(object? obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => _argb;
        public static bool operator ==(Color a, Color b) => a._argb == b._argb;
        public static bool operator !=(Color a, Color b) => a._argb != b._argb;
        public override string ToString() => $"#{(uint)_argb:X8}";
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public class Typeface : Java.Lang.Object
    {
        Typeface(TypefaceStyle style) => Style = style;
        public TypefaceStyle Style { get; }
        public static readonly Typeface Default = new(TypefaceStyle.Normal), DefaultBold = new(TypefaceStyle.Bold);
    }

    /// <summary>Pixel formats for windows.</summary>
    public enum Format { Unknown = 0, Translucent = -3, Transparent = -2, Opaque = -1, Rgba8888 = 1 }

    /// <summary>A path as the points it passes through (no curves are needed).</summary>
    public class Path : Java.Lang.Object
    {
        public List<(float X, float Y)> Points { get; } = new();
        public void MoveTo(float x, float y) => Points.Add((x, y));
        public void LineTo(float x, float y) => Points.Add((x, y));
    }
}

namespace Android.Graphics.Drawables
{
    public enum ShapeType { Rectangle = 0, Oval = 1, Line = 2, Ring = 3 }

    public abstract class Drawable : Java.Lang.Object { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) => Color = color;
        public Color Color { get; set; }
    }

    /// <summary>A shape with a solid or gradient fill, corner radius and stroke.</summary>
    public class GradientDrawable : Drawable
    {
        Orientation _orientation = Orientation.TopBottom;
        int[]? _colors;
        public GradientDrawable() { }
        public GradientDrawable(Orientation orientation, int[]? colors) { _orientation = orientation; _colors = colors; }
        public Orientation GetOrientation() => _orientation;
        public int[]? GetColors() => _colors;
        public ShapeType Shape { get; private set; }
        public float CornerRadius { get; private set; }
        public int StrokeWidth { get; private set; }
        public int StrokeColor { get; private set; }
        public void SetColor(int argb) => _colors = new[] { argb };
        public void SetCornerRadius(float radius) => CornerRadius = radius;
        public void SetStroke(int width, int color) { StrokeWidth = width; StrokeColor = color; }
        public void SetShape(ShapeType shape) => Shape = shape;

        public enum Orientation { TopBottom = 0, TrBl = 1, RightLeft = 2, BrTl = 3, BottomTop = 4, BlTr = 5, LeftRight = 6, TlBr = 7 }
    }
}

namespace Android.Content.Res
{
    /// <summary>Colours by view state; views here have one state, so it holds the default colour.</summary>
    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(int color) => DefaultColor = color;
        public int DefaultColor { get; }
        public static ColorStateList ValueOf(int color) => new(color);
    }
}
