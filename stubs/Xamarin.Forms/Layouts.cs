// Stand-in for the Xamarin.Forms package: layouts (Layout, Layout<T>, ContentView, Frame, ScrollView, StackLayout, Grid, AbsoluteLayout).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    /// <summary>
    /// Layouts here only hold their children and adopt them as logical children through Element;
    /// none of them measures or places its children when its size changes, as the library's layouts
    /// do.
    /// </summary>
    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));

        public Thickness Padding { get { return (Thickness)GetValue(PaddingProperty); } set { SetValue(PaddingProperty, value); } }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        readonly ObservableCollection<T> children;

        protected Layout()
        {
            children = ChildCollection<T>();
        }

        public virtual IList<T> Children => children;
    }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt(o, n));

        public View Content { get { return (View)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
    }

    public class Frame : ContentView
    {
        public Frame()
        {
            Padding = new Thickness(20);
        }

        public bool HasShadow { get; set; } = true;
        public float CornerRadius { get; set; } = -1;
        public Color BorderColor { get; set; } = Color.Default;
    }

    public enum ScrollBarVisibility
    {
        Default, Always, Never
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt(o, n));

        public View Content { get { return (View)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public ScrollOrientation Orientation { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    public sealed class RowDefinition : BindableObject
    {
        public RowDefinition()
        {
        }

        public RowDefinition(GridLength height)
        {
            Height = height;
        }

        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public ColumnDefinition()
        {
        }

        public ColumnDefinition(GridLength width)
        {
            Width = width;
        }

        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class RowDefinitionCollection : ObservableCollection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : ObservableCollection<ColumnDefinition>
    {
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

        readonly GridList children;

        public Grid()
        {
            children = new GridList(base.Children);
        }

        public new IGridList<View> Children => children;
        public double RowSpacing { get; set; } = 6;
        public double ColumnSpacing { get; set; } = 6;
        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();

        public static int GetRow(BindableObject bindable) { return (int)bindable.GetValue(RowProperty); }
        public static void SetRow(BindableObject bindable, int value) { bindable.SetValue(RowProperty, value); }
        public static int GetColumn(BindableObject bindable) { return (int)bindable.GetValue(ColumnProperty); }
        public static void SetColumn(BindableObject bindable, int value) { bindable.SetValue(ColumnProperty, value); }
        public static int GetRowSpan(BindableObject bindable) { return (int)bindable.GetValue(RowSpanProperty); }
        public static void SetRowSpan(BindableObject bindable, int value) { bindable.SetValue(RowSpanProperty, value); }
        public static int GetColumnSpan(BindableObject bindable) { return (int)bindable.GetValue(ColumnSpanProperty); }
        public static void SetColumnSpan(BindableObject bindable, int value) { bindable.SetValue(ColumnSpanProperty, value); }

        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void Add(View view, int left, int right, int top, int bottom);
        }

        sealed class GridList : Collection<View>, IGridList<View>
        {
            public GridList(IList<View> inner) : base(inner)
            {
            }

            public void Add(View view, int left, int top)
            {
                SetRow(view, top);
                SetColumn(view, left);
                Add(view);
            }

            public void Add(View view, int left, int right, int top, int bottom)
            {
                // Spans are clamped to at least 1 here, so a right not greater than left, or a
                // bottom not greater than top, still adds the view; the library's Grid throws
                // ArgumentOutOfRangeException for these and for negative positions.
                SetRow(view, top);
                SetColumn(view, left);
                SetRowSpan(view, Math.Max(1, bottom - top));
                SetColumnSpan(view, Math.Max(1, right - left));
                Add(view);
            }
        }
    }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8, PositionProportional = 3, SizeProportional = 12, All = 15
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, -1, -1));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);

        public static Rectangle GetLayoutBounds(BindableObject bindable) { return (Rectangle)bindable.GetValue(LayoutBoundsProperty); }
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) { bindable.SetValue(LayoutBoundsProperty, bounds); }
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) { return (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty); }
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) { bindable.SetValue(LayoutFlagsProperty, flags); }
    }
}
