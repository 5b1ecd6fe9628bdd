// Stand-in for the Xamarin.Forms package: BindableObject and BindableProperty.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        Default, TwoWay, OneWay, OneWayToSource, OneTime
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate object CoerceValueDelegate(BindableObject bindable, object value);
        public delegate object CreateDefaultValueDelegate(BindableObject bindable);

        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        public BindingMode DefaultBindingMode { get; private set; }
        internal ValidateValueDelegate Validate;
        internal BindingPropertyChangedDelegate Changed;
        internal BindingPropertyChangingDelegate Changing;
        internal CoerceValueDelegate Coerce;
        internal CreateDefaultValueDelegate DefaultCreator;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            // No argument is checked here; Xamarin.Forms throws an ArgumentNullException for a
            // null property name, return type or declaring type.
            return new BindableProperty
            {
                PropertyName = propertyName,
                ReturnType = returnType,
                DeclaringType = declaringType,
                DefaultValue = defaultValue ?? ValueConverter.Convert(null, returnType),
                DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode,
                Validate = validateValue,
                Changed = propertyChanged,
                Changing = propertyChanging,
                Coerce = coerceValue,
                DefaultCreator = defaultValueCreator
            };
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            return Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue,
                propertyChanged, propertyChanging, coerceValue, defaultValueCreator);
        }

        public override string ToString()
        {
            return DeclaringType?.Name + "." + PropertyName;
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null,
            propertyChanged: (b, o, n) => b.ApplyBindings());

        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
        readonly List<BindingExpression> clrBindings = new List<BindingExpression>();
        bool contextSetExplicitly;
        bool settingInherited;

        /// <summary>
        /// Only PropertyChanged exists here; the Xamarin.Forms class also has a PropertyChanging
        /// event, raised before each change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get { return GetValue(BindingContextProperty); }
            set { SetValue(BindingContextProperty, value); }
        }

        public object GetValue(BindableProperty property)
        {
            object value;
            if (!values.TryGetValue(property, out value))
            {
                value = property.DefaultCreator == null ? property.DefaultValue : values[property] = property.DefaultCreator(this);
            }
            return value;
        }

        /// <summary>
        /// Here SetValue leaves any binding on the property in place, so a OneWay binding
        /// overwrites the value at its next Apply; Xamarin.Forms instead removes a OneWay or
        /// OneTime binding on that property when SetValue is called.
        /// </summary>
        public void SetValue(BindableProperty property, object value)
        {
            SetValueCore(property, value, false);
        }

        internal void SetValueCore(BindableProperty property, object value, bool fromBinding)
        {
            value = ValueConverter.Convert(value, property.ReturnType);
            // Coercion runs before validation here, so the validator sees the coerced value;
            // Xamarin.Forms validates the converted value first and coerces afterwards.
            value = property.Coerce != null ? property.Coerce(this, value) : value;
            if (property.Validate != null && !property.Validate(this, value))
            {
                throw new ArgumentException("Value is an invalid value for " + property.PropertyName, nameof(value));
            }
            contextSetExplicitly |= property == BindingContextProperty && !settingInherited;
            var old = GetValue(property);
            if (Equals(old, value) && values.ContainsKey(property))
            {
                return;
            }
            property.Changing?.Invoke(this, old, value);
            values[property] = value;
            property.Changed?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
            BindingExpression binding;
            if (!fromBinding && bindings.TryGetValue(property, out binding))
            {
                binding.PushBack(value);
            }
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            RemoveBinding(targetProperty);
            var expression = new BindingExpression(this, binding, targetProperty.ReturnType, v => SetValueCore(targetProperty, v, true),
                () => GetValue(targetProperty), binding.GetMode(targetProperty.DefaultBindingMode));
            bindings[targetProperty] = expression;
            expression.Apply();
        }

        // A binding to a plain property (no BindableProperty): one way, applied whenever the context changes.
        internal void SetClrBinding(PropertyInfo property, BindingBase binding)
        {
            var expression = new BindingExpression(this, binding, property.PropertyType,
                v => property.SetValue(this, ValueConverter.Convert(v, property.PropertyType)), () => property.GetValue(this), BindingMode.OneWay);
            clrBindings.Add(expression);
            expression.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            BindingExpression old;
            if (bindings.TryGetValue(property, out old))
            {
                old.Detach();
                bindings.Remove(property);
            }
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (!bindable.contextSetExplicitly)
            {
                bindable.settingInherited = true;
                bindable.SetValue(BindingContextProperty, value);
                bindable.settingInherited = false;
            }
        }

        void ApplyBindings()
        {
            foreach (var b in bindings.Values)
            {
                b.Apply();
            }
            clrBindings.ForEach(b => b.Apply());
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
