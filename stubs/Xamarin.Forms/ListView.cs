// Stand-in for the Xamarin.Forms package: ListView, cells and DataTemplate (cells are made from the template for each item, group headers from their template or display binding).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    public class DataTemplate
    {
        public DataTemplate()
        {
        }

        public DataTemplate(Func<object> loadTemplate)
        {
            LoadTemplate = loadTemplate;
        }

        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type))
        {
        }

        public Func<object> LoadTemplate { get; set; }

        public object CreateContent()
        {
            // With no LoadTemplate set this returns null, and AddCell then falls back to a
            // TextCell; Xamarin.Forms instead throws InvalidOperationException when LoadTemplate
            // is null.
            return LoadTemplate?.Invoke();
        }
    }

    public abstract class Cell : Element
    {

        public event EventHandler Tapped;

        public double Height { get; set; } = -1;
        public bool IsEnabled { get; set; } = true;

        internal void OnTapped()
        {
            Tapped?.Invoke(this, EventArgs.Empty);
        }
    }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get { return view; }
            set
            {
                var old = view;
                view = value;
                Adopt(old, value);
                OnPropertyChanged();
            }
        }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex)
        {
            SelectedItem = selectedItem;
            SelectedItemIndex = selectedItemIndex;
        }

        public object SelectedItem { get; private set; }
        public int SelectedItemIndex { get; private set; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex)
        {
            Group = group;
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Group { get; private set; }
        public object Item { get; private set; }
        public int ItemIndex { get; private set; }
    }

    public enum ListViewSelectionMode
    {
        None, Single
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).Rebuild());
        public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(nameof(GroupHeaderTemplate), typeof(DataTemplate), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).Rebuild());
        public static readonly BindableProperty IsGroupingEnabledProperty = BindableProperty.Create(nameof(IsGroupingEnabled), typeof(bool), typeof(ListView), false,
            propertyChanged: (b, o, n) => ((ListView)b).Rebuild());
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            propertyChanged: (b, o, n) => ((ListView)b).OnSelectedItemChanged(n));
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt(o, n));
        public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt(o, n));

        readonly List<Cell> cells = new List<Cell>();

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public DataTemplate ItemTemplate { get { return (DataTemplate)GetValue(ItemTemplateProperty); } set { SetValue(ItemTemplateProperty, value); } }
        public DataTemplate GroupHeaderTemplate { get { return (DataTemplate)GetValue(GroupHeaderTemplateProperty); } set { SetValue(GroupHeaderTemplateProperty, value); } }
        public bool IsGroupingEnabled { get { return (bool)GetValue(IsGroupingEnabledProperty); } set { SetValue(IsGroupingEnabledProperty, value); } }
        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
        public object Footer { get { return GetValue(FooterProperty); } set { SetValue(FooterProperty, value); } }
        /// <summary>
        /// HasUnevenRows, SelectionMode and IsRefreshing are plain properties here, so bindings
        /// can't reach them and setting them raises no property change; Xamarin.Forms backs each
        /// with a bindable property.
        /// </summary>
        public bool HasUnevenRows { get; set; }
        public ListViewSelectionMode SelectionMode { get; set; } = ListViewSelectionMode.Single;
        public bool IsRefreshing { get; set; }
        public BindingBase GroupDisplayBinding { get; set; }

        // The cells made for the items (with the group header cells when grouping), in order.
        public IReadOnlyList<Cell> TemplatedItems => cells;

        // What a tap on an item's row does: selection (unless SelectionMode is None), then ItemTapped.
        public void Tap(object item)
        {
            var group = IsGroupingEnabled ? ItemsSource?.Cast<object>().FirstOrDefault(g => g is IEnumerable e && e.Cast<object>().Contains(item)) : null;
            var list = (group as IEnumerable ?? ItemsSource)?.Cast<object>().ToList() ?? new List<object>();
            var cell = cells.FirstOrDefault(c => c.BindingContext == item);
            cell?.OnTapped();
            if (SelectionMode != ListViewSelectionMode.None)
            {
                SelectedItem = item;
            }
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(group, item, list.IndexOf(item)));
        }

        void OnSelectedItemChanged(object item)
        {
            var index = ItemsSource?.Cast<object>().ToList().IndexOf(item) ?? -1;
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, index));
        }

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged o)
            {
                o.CollectionChanged -= OnCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged n)
            {
                n.CollectionChanged += OnCollectionChanged;
            }
            Rebuild();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Rebuild();
        }

        void Rebuild()
        {
            // Any change to ItemsSource, to its collection, to ItemTemplate, GroupHeaderTemplate
            // or IsGroupingEnabled drops every cell and templates all items again, so cell objects
            // and any state in them are not kept. Xamarin.Forms instead updates its templated
            // items according to the collection change.
            foreach (var cell in cells)
            {
                cell.Parent = null;
            }
            cells.Clear();
            if (ItemsSource == null)
            {
                return;
            }
            foreach (var item in ItemsSource)
            {
                if (IsGroupingEnabled)
                {
                    if (GroupHeaderTemplate != null)
                    {
                        AddCell(GroupHeaderTemplate, item);
                    }
                    else if (GroupDisplayBinding != null)
                    {
                        var header = new TextCell();
                        header.SetBinding(TextCell.TextProperty, GroupDisplayBinding);
                        AddCell(new DataTemplate(() => header), item);
                    }
                    foreach (var inner in item as IEnumerable ?? new object[0])
                    {
                        AddCell(ItemTemplate, inner);
                    }
                }
                else
                {
                    AddCell(ItemTemplate, item);
                }
            }
        }

        void AddCell(DataTemplate template, object item)
        {
            var cell = template?.CreateContent() as Cell ?? new TextCell { Text = item?.ToString() };
            cell.BindingContext = item;
            cells.Add(cell);
            cell.Parent = this;
        }
    }
}
