// Stand-in for the Xamarin.Forms package: value conversion for SetValue, bindings and XAML attribute text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    internal static class ValueConverter
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static object Convert(object value, Type type)
        {
            if (type == null || type == typeof(object))
            {
                return value;
            }
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null)
            {
                return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            type = underlying ?? type;
            if (value is string s)
            {
                return FromString(s, type);
            }
            if (type == typeof(string))
            {
                return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            var op = FindImplicit(value.GetType(), type);
            if (op != null)
            {
                return op.Invoke(null, new[] { value });
            }
            if (type.IsEnum && value is IConvertible)
            {
                return Enum.ToObject(type, value);
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            {
                return System.Convert.ChangeType(value, type, Invariant);
            }
            throw new InvalidCastException(string.Format("Value of type {0} is not of type {1}", value.GetType().Name, type.Name));
        }

        static MethodInfo FindImplicit(Type from, Type to)
        {
            return to.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Concat(from.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == to && m.GetParameters()[0].ParameterType.IsAssignableFrom(from));
        }

        static double[] Numbers(string s)
        {
            return s.Split(',').Select(p => double.Parse(p.Trim(), Invariant)).ToArray();
        }

        // Text as XAML writes it, to the given type.
        public static object FromString(string s, Type type)
        {
            var text = s.Trim();
            if (type == typeof(string) || type == typeof(object))
            {
                return s;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, string.Join(",", text.Split(',', '|').Select(p => p.Trim())), true);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            // Any double, float or decimal text that is not a number is read here as a NamedSize
            // name, with a null element type. In Xamarin.Forms, named sizes come only through the
            // font size converter on FontSize properties.
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                double d;
                if (!double.TryParse(text, NumberStyles.Float, Invariant, out d))
                {
                    NamedSize named;
                    if (!Enum.TryParse(text, true, out named))
                    {
                        throw new FormatException("Cannot convert \"" + s + "\" to " + type.Name);
                    }
                    d = Device.GetNamedSize(named, (Type)null);
                }
                return System.Convert.ChangeType(d, type, Invariant);
            }
            if (type.IsPrimitive)
            {
                return System.Convert.ChangeType(text, type, Invariant);
            }
            if (type == typeof(Color))
            {
                return ToColor(text);
            }
            if (type == typeof(Thickness))
            {
                var n = Numbers(text);
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(Rectangle))
            {
                var n = Numbers(text);
                return new Rectangle(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(GridLength))
            {
                return ToGridLength(text);
            }
            if (type == typeof(RowDefinitionCollection))
            {
                var rows = new RowDefinitionCollection();
                text.Split(',').ToList().ForEach(p => rows.Add(new RowDefinition(ToGridLength(p.Trim()))));
                return rows;
            }
            if (type == typeof(ColumnDefinitionCollection))
            {
                var columns = new ColumnDefinitionCollection();
                text.Split(',').ToList().ForEach(p => columns.Add(new ColumnDefinition(ToGridLength(p.Trim()))));
                return columns;
            }
            if (type.IsAssignableFrom(typeof(List<string>)))
            {
                return text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            // Named values: LayoutOptions.Center, Keyboard.Numeric, VisualMarker.Material...
            var holder = type == typeof(IVisual) ? typeof(VisualMarker) : type;
            var member = (MemberInfo)holder.GetProperty(text, BindingFlags.Public | BindingFlags.Static) ?? holder.GetField(text, BindingFlags.Public | BindingFlags.Static);
            if (member != null)
            {
                return member is PropertyInfo p2 ? p2.GetValue(null) : ((FieldInfo)member).GetValue(null);
            }
            var op = FindImplicit(typeof(string), type);
            if (op != null)
            {
                return op.Invoke(null, new object[] { s });
            }
            throw new InvalidCastException("Cannot convert \"" + s + "\" to " + type.Name);
        }

        /// <summary>
        /// Only '#' hex text and bare color names are read here. Xamarin.Forms also accepts a
        /// "Color." prefix and rgb, rgba, hsl and hsla function text. In this stub these fall
        /// through to System.Drawing names and usually end in FormatException.
        /// </summary>
        static Color ToColor(string text)
        {
            if (text.StartsWith("#"))
            {
                return Color.FromHex(text);
            }
            var field = typeof(Color).GetField(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (field != null || text == "Default" || text == "Accent")
            {
                return field != null ? (Color)field.GetValue(null) : text == "Default" ? Color.Default : Color.Accent;
            }
            var known = System.Drawing.Color.FromName(text);
            if (known.ToArgb() != 0)
            {
                return Color.FromRgba(known.R, known.G, known.B, known.A);
            }
            throw new FormatException("Cannot convert \"" + text + "\" to Color");
        }

        static GridLength ToGridLength(string text)
        {
            if (string.Equals(text, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                return GridLength.Auto;
            }
            if (text.EndsWith("*"))
            {
                var factor = text.TrimEnd('*');
                return new GridLength(factor.Length == 0 ? 1 : double.Parse(factor, Invariant), GridUnitType.Star);
            }
            return new GridLength(double.Parse(text, Invariant));
        }
    }
}
