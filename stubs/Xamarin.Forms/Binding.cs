// Stand-in for the Xamarin.Forms package: bindings (path with dots, mode, converter, string format, source).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }

        internal BindingMode GetMode(BindingMode propertyDefault)
        {
            return Mode == BindingMode.Default ? propertyDefault : Mode;
        }
    }

    public sealed class Binding : BindingBase
    {
        public Binding()
        {
        }

        /// <summary>
        /// No check here: a null or blank path binds to the source itself, where Xamarin.Forms
        /// throws for either.
        /// </summary>
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        /// <summary>
        /// Changing this after the binding is applied is allowed here but has no effect, since
        /// BindingExpression splits the path once; Xamarin.Forms throws on any change to a binding
        /// already in use.
        /// </summary>
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    // One binding applied to one target property: follows the source path and its change notifications.
    internal sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly Binding binding;
        readonly Type targetType;
        readonly Action<object> setTarget;
        readonly Func<object> getTarget;
        readonly BindingMode mode;
        readonly List<INotifyPropertyChanged> listened = new List<INotifyPropertyChanged>();
        readonly string[] parts;
        object leaf;
        PropertyInfo leafProperty;

        public BindingExpression(BindableObject target, BindingBase binding, Type targetType, Action<object> setTarget,
            Func<object> getTarget, BindingMode mode)
        {
            this.target = target;
            this.binding = binding as Binding ?? new Binding(".");
            this.targetType = targetType;
            this.setTarget = setTarget;
            this.getTarget = getTarget;
            this.mode = mode;
            var path = (this.binding.Path ?? "").Trim();
            // Parts are plain property names split on dots; the indexer syntax Xamarin.Forms paths
            // accept, such as Items[0], is not parsed, so a part like that never resolves and the
            // target keeps its value.
            parts = path == "" || path == "." ? new string[0] : path.Split('.');
        }

        public void Detach()
        {
            foreach (var n in listened)
            {
                n.PropertyChanged -= OnSourceChanged;
            }
            listened.Clear();
            leaf = null;
            leafProperty = null;
        }

        public void Apply()
        {
            Detach();
            var source = binding.Source ?? target.BindingContext;
            object value = source;
            bool resolved = source != null;
            for (int i = 0; i < parts.Length && resolved; i++)
            {
                if (mode != BindingMode.OneTime && value is INotifyPropertyChanged npc)
                {
                    npc.PropertyChanged += OnSourceChanged;
                    listened.Add(npc);
                }
                var name = parts[i];
                var prop = value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (prop == null)
                {
                    resolved = false;
                    break;
                }
                if (i == parts.Length - 1)
                {
                    leaf = value;
                    leafProperty = prop;
                }
                value = prop.GetValue(value);
                resolved = value != null || i == parts.Length - 1;
            }
            if (mode == BindingMode.OneWayToSource)
            {
                PushBack(getTarget());
                return;
            }
            if (!resolved)
            {
                if (source == null)
                {
                    TrySet(ValueConverter.Convert(null, targetType));
                }
                return;
            }
            if (binding.Converter != null)
            {
                value = binding.Converter.Convert(value, targetType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            }
            if (!string.IsNullOrEmpty(binding.StringFormat) && value != null)
            {
                value = string.Format(CultureInfo.CurrentCulture, binding.StringFormat, value);
            }
            TrySet(value);
        }

        void TrySet(object value)
        {
            try
            {
                setTarget(value);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is ArgumentException)
            {
                Console.Error.WriteLine("Binding: " + binding.Path + ": " + e.Message);
            }
        }

        void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || Array.IndexOf(parts, e.PropertyName) >= 0)
            {
                Apply();
            }
        }

        public void PushBack(object value)
        {
            if ((mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource) || leafProperty == null || !leafProperty.CanWrite)
            {
                return;
            }
            if (binding.Converter != null)
            {
                value = binding.Converter.ConvertBack(value, leafProperty.PropertyType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            }
            try
            {
                value = ValueConverter.Convert(value, leafProperty.PropertyType);
                if (!Equals(leafProperty.GetValue(leaf), value))
                {
                    leafProperty.SetValue(leaf, value);
                }
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is ArgumentException)
            {
                Console.Error.WriteLine("Binding: " + binding.Path + ": " + e.Message);
            }
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
        }
    }
}
