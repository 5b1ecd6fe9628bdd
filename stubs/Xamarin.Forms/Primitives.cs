// Stand-in for the Xamarin.Forms package: value types (Color, Point, Rectangle, Thickness, LayoutOptions, GridLength).
using System;
using System.Globalization;

namespace Xamarin.Forms
{
    public struct Color
    {
        readonly bool isDefault;

        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r);
            G = Clamp(g);
            B = Clamp(b);
            A = Clamp(a);
            isDefault = false;
        }

        Color(bool isDefault)
        {
            R = G = B = A = -1;
            this.isDefault = isDefault;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public static Color Default => new Color(true);
        public static Color Accent => FromRgb(0x33, 0xB5, 0xE5);
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color Red = FromRgb(255, 0, 0);
        public static readonly Color Green = FromRgb(0, 128, 0);
        public static readonly Color Blue = FromRgb(0, 0, 255);
        public static readonly Color Silver = FromRgb(192, 192, 192);
        public static readonly Color Pink = FromRgb(255, 192, 203);
        public static readonly Color Maroon = FromRgb(128, 0, 0);
        public static readonly Color LightGreen = FromRgb(144, 238, 144);
        public static readonly Color DarkGreen = FromRgb(0, 100, 0);
        public static readonly Color DarkOrange = FromRgb(255, 140, 0);

        static double Clamp(double v)
        {
            return Math.Min(1, Math.Max(0, v));
        }

        public static Color FromRgb(int r, int g, int b)
        {
            return FromRgba(r, g, b, 255);
        }

        public static Color FromRgba(int r, int g, int b, int a)
        {
            return new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        }

        public static Color FromRgba(double r, double g, double b, double a)
        {
            return new Color(r, g, b, a);
        }

        public static Color FromHex(string hex)
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = "";
                foreach (var c in hex)
                {
                    expanded += new string(c, 2);
                }
                hex = expanded;
            }
            if (hex.Length == 6)
            {
                hex = "FF" + hex;
            }
            uint v;
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
            {
                return Default;
            }
            return FromRgba((int)((v >> 16) & 0xFF), (int)((v >> 8) & 0xFF), (int)(v & 0xFF), (int)(v >> 24));
        }

        public Color MultiplyAlpha(double alpha)
        {
            return new Color(R, G, B, A * alpha);
        }

        public static bool operator ==(Color a, Color b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Color a, Color b)
        {
            return !a.Equals(b);
        }

        public override bool Equals(object obj)
        {
            return obj is Color c && c.isDefault == isDefault && c.R == R && c.G == G && c.B == B && c.A == A;
        }

        public override int GetHashCode()
        {
            return (R, G, B, A, isDefault).GetHashCode();
        }

        public override string ToString()
        {
            // Returns #AARRGGBB, with each channel multiplied by 255 and truncated, or "Default";
            // Xamarin.Forms instead returns a bracketed list of A, R, G, B, hue, saturation and
            // luminosity.
            return isDefault ? "Default" : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", (int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255));
        }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public static implicit operator Thickness(double uniformSize)
        {
            return new Thickness(uniformSize);
        }
    }

    public enum LayoutAlignment
    {
        Start, Center, End, Fill
    }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public enum GridUnitType
    {
        Absolute, Star, Auto
    }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            // The value is not checked: Xamarin.Forms throws ArgumentException for a negative or
            // NaN value, which this stub keeps as given.
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);

        public static implicit operator GridLength(double absoluteValue)
        {
            return new GridLength(absoluteValue);
        }
    }

    public enum FlowDirection
    {
        MatchParent, LeftToRight, RightToLeft
    }

    public enum Aspect
    {
        AspectFit, AspectFill, Fill
    }

    public enum TextAlignment
    {
        Start, Center, End
    }

    public enum LineBreakMode
    {
        NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation
    }

    [Flags]
    public enum FontAttributes
    {
        None = 0, Bold = 1, Italic = 2
    }

    public enum NamedSize
    {
        Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption
    }

    public enum StackOrientation
    {
        Vertical, Horizontal
    }

    public enum ScrollOrientation
    {
        Vertical, Horizontal, Both
    }
}
