// Stand-in for the Xamarin.Forms package: Element, VisualElement and View, the base of the element tree.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    /// <summary>
    /// Elements form a parent-child tree in which setting Parent moves the element between child
    /// lists, passes down the binding context and realizes the element through Platform when the
    /// new parent already is realized; child collections and content properties adopt their
    /// elements through that same setter. Names and resources are found by walking up through
    /// parents, and resources fall back to Application.Current.
    /// </summary>
    public class Element : BindableObject
    {
        readonly List<Element> logicalChildren = new List<Element>();
        Element parent;
        internal NameScope NameScope;
        internal bool IsRealized;
        internal double AllocatedWidth;
        internal double AllocatedHeight;

        public Guid Id { get; } = Guid.NewGuid();
        public string StyleId { get; set; }

        public Element Parent
        {
            get { return parent; }
            set
            {
                if (parent == value)
                {
                    return;
                }
                var old = parent;
                parent = value;
                old?.RemoveLogicalChild(this);
                value?.AddLogicalChild(this);
                if (value != null)
                {
                    SetInheritedBindingContext(this, value.BindingContext);
                }
                OnParentSet();
                OnPropertyChanged();
                if (value != null && value.IsRealized)
                {
                    Platform.Realize(this, value.AllocatedWidth, value.AllocatedHeight);
                }
            }
        }

        public IReadOnlyList<Element> LogicalChildren => logicalChildren;

        void AddLogicalChild(Element child)
        {
            if (!logicalChildren.Contains(child))
            {
                logicalChildren.Add(child);
            }
        }

        void RemoveLogicalChild(Element child)
        {
            logicalChildren.Remove(child);
        }

        protected virtual void OnParentSet()
        {
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var child in logicalChildren.ToArray())
            {
                SetInheritedBindingContext(child, BindingContext);
            }
        }

        // Adopts or releases an element held by a property of this one (Content, Children, Header...).
        internal void Adopt(object oldValue, object newValue)
        {
            if (oldValue is Element o && o.Parent == this)
            {
                o.Parent = null;
            }
            if (newValue is Element n)
            {
                n.Parent = this;
            }
        }

        // A collection whose items become children of this element.
        internal ObservableCollection<T> ChildCollection<T>()
        {
            var items = new ObservableCollection<T>();
            items.CollectionChanged += (s, e) =>
            {
                var removed = e.Action == NotifyCollectionChangedAction.Reset ? logicalChildren.OfType<T>().Cast<object>() : e.OldItems?.Cast<object>();
                removed?.OfType<Element>().ToList().ForEach(c => c.Parent = null);
                e.NewItems?.OfType<Element>().ToList().ForEach(c => c.Parent = this);
            };
            return items;
        }

        public IEnumerable<Element> Descendants()
        {
            foreach (var child in logicalChildren.ToArray())
            {
                yield return child;
                foreach (var d in child.Descendants())
                {
                    yield return d;
                }
            }
        }

        internal NameScope FindNameScope()
        {
            for (var e = this; e != null; e = e.Parent)
            {
                if (e.NameScope != null)
                {
                    return e.NameScope;
                }
            }
            return null;
        }

        public object FindByName(string name)
        {
            return FindNameScope()?.Find(name);
        }

        internal object FindResource(string key)
        {
            object value;
            for (var e = this; e != null; e = e.Parent)
            {
                if (e is IResourcesProvider rp && rp.IsResourcesCreated && rp.Resources.TryGetValue(key, out value))
                {
                    return value;
                }
            }
            var app = Application.Current;
            if (app != null && app.Resources != null && app.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }
    }

    public interface IResourcesProvider
    {
        bool IsResourcesCreated { get; }
        ResourceDictionary Resources { get; set; }
    }

    internal sealed class NameScope
    {
        readonly Dictionary<string, object> names = new Dictionary<string, object>();

        public object Find(string name)
        {
            object value;
            return name != null && names.TryGetValue(name, out value) ? value : null;
        }

        public void RegisterName(string name, object scopedElement)
        {
            // A name that is already registered is overwritten here; the library's NameScope
            // throws ArgumentException for a duplicate name.
            names[name] = scopedElement;
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            var found = element.FindByName(name);
            return found is T t ? t : default(T);
        }
    }

    public class NavigableElement : Element
    {
        public INavigation Navigation => Navigator.For(this);
    }

    public class VisualElement : NavigableElement, IResourcesProvider
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1.0);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty FlowDirectionProperty = BindableProperty.Create(nameof(FlowDirection), typeof(FlowDirection), typeof(VisualElement), FlowDirection.MatchParent);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1.0);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(double), typeof(VisualElement), -1.0);

        ResourceDictionary resources;

        public event EventHandler SizeChanged;
        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;

        public bool IsVisible { get { return (bool)GetValue(IsVisibleProperty); } set { SetValue(IsVisibleProperty, value); } }
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public double WidthRequest { get { return (double)GetValue(WidthRequestProperty); } set { SetValue(WidthRequestProperty, value); } }
        public double HeightRequest { get { return (double)GetValue(HeightRequestProperty); } set { SetValue(HeightRequestProperty, value); } }
        public double MinimumWidthRequest { get; set; } = -1;
        public double MinimumHeightRequest { get; set; } = -1;
        public Color BackgroundColor { get { return (Color)GetValue(BackgroundColorProperty); } set { SetValue(BackgroundColorProperty, value); } }
        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }
        public FlowDirection FlowDirection { get { return (FlowDirection)GetValue(FlowDirectionProperty); } set { SetValue(FlowDirectionProperty, value); } }
        public double Scale { get { return (double)GetValue(ScaleProperty); } set { SetValue(ScaleProperty, value); } }
        public double Rotation { get { return (double)GetValue(RotationProperty); } set { SetValue(RotationProperty, value); } }
        public double TranslationX { get { return (double)GetValue(TranslationXProperty); } set { SetValue(TranslationXProperty, value); } }
        public double TranslationY { get { return (double)GetValue(TranslationYProperty); } set { SetValue(TranslationYProperty, value); } }
        public double Width => (double)GetValue(WidthProperty);
        public double Height => (double)GetValue(HeightProperty);
        public bool IsFocused { get; private set; }
        public IList<string> StyleClass { get; set; }
        public IVisual Visual { get; set; } = VisualMarker.MatchParent;

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        bool IResourcesProvider.IsResourcesCreated => resources != null;

        // The size a layout pass gives the element; SizeChanged follows a change.
        public void Layout(Rectangle bounds)
        {
            // Only the size of bounds is kept: its X and Y are dropped, and this stub has no X, Y
            // or Bounds properties as the library's VisualElement does.
            var changed = bounds.Width != Width || bounds.Height != Height;
            SetValue(WidthProperty, bounds.Width);
            SetValue(HeightProperty, bounds.Height);
            if (changed)
            {
                OnSizeAllocated(bounds.Width, bounds.Height);
            }
        }

        protected virtual void OnSizeAllocated(double width, double height)
        {
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool Focus()
        {
            // Focus is granted here to any enabled element at once, and Focused is raised again on
            // every call; in the library the request goes to the platform renderer, which decides.
            if (!IsEnabled)
            {
                return false;
            }
            IsFocused = true;
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        // Leaving the element (as a picker's dialog closing does).
        public void Unfocus()
        {
            if (IsFocused)
            {
                IsFocused = false;
                Unfocused?.Invoke(this, new FocusEventArgs(this, false));
            }
        }
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused)
        {
            VisualElement = visualElement;
            IsFocused = isFocused;
        }

        public VisualElement VisualElement { get; private set; }
        public bool IsFocused { get; private set; }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        public View()
        {
            GestureRecognizers = ChildCollection<IGestureRecognizer>();
        }

        public LayoutOptions HorizontalOptions { get { return (LayoutOptions)GetValue(HorizontalOptionsProperty); } set { SetValue(HorizontalOptionsProperty, value); } }
        public LayoutOptions VerticalOptions { get { return (LayoutOptions)GetValue(VerticalOptionsProperty); } set { SetValue(VerticalOptionsProperty, value); } }
        public Thickness Margin { get { return (Thickness)GetValue(MarginProperty); } set { SetValue(MarginProperty, value); } }
        public IList<IGestureRecognizer> GestureRecognizers { get; }
    }
}
