// Stand-in for the Xamarin.Forms package: Application, pages, navigation and modal stacks, toolbar items, alerts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface IVisual
    {
    }

    public static class VisualMarker
    {
        sealed class Marker : IVisual
        {
        }

        public static IVisual Default { get; } = new Marker();
        public static IVisual Material { get; } = new Marker();
        public static IVisual MatchParent { get; } = new Marker();
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page, bool animated = true);
        Task<Page> PopAsync(bool animated = true);
        Task PopToRootAsync(bool animated = true);
        Task PushModalAsync(Page page, bool animated = true);
        Task<Page> PopModalAsync(bool animated = true);
    }

    // The navigation of an element: its NavigationPage's stack, and the modal stack of the shown application.
    internal sealed class Navigator : INavigation
    {
        static readonly List<Page> modals = new List<Page>();
        readonly Element owner;

        Navigator(Element owner)
        {
            this.owner = owner;
        }

        public static IReadOnlyList<Page> Modals => modals;
        static Page Top => modals.LastOrDefault() ?? Application.Current?.MainPage;

        public static INavigation For(Element element)
        {
            return new Navigator(element);
        }

        NavigationPage Host
        {
            get
            {
                var e = owner;
                while (e != null && !(e is NavigationPage))
                {
                    e = e.Parent;
                }
                return (NavigationPage)e;
            }
        }

        NavigationPage RequireHost => Host ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

        public IReadOnlyList<Page> NavigationStack => Host?.Stack ?? new List<Page>();
        public IReadOnlyList<Page> ModalStack => modals.ToList();
        public Task PushAsync(Page page, bool animated = true) { return RequireHost.PushAsync(page); }
        public Task<Page> PopAsync(bool animated = true) { return RequireHost.PopAsync(); }
        public Task PopToRootAsync(bool animated = true) { return RequireHost.PopToRootAsync(); }

        public Task PushModalAsync(Page page, bool animated = true)
        {
            var below = Top;
            modals.Add(page);
            below?.SendDisappearing();
            Platform.ShowPage(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync(bool animated = true)
        {
            if (modals.Count == 0)
            {
                throw new InvalidOperationException("PopModalAsync failed because the ModalStack is empty.");
            }
            return Task.FromResult(PopModal(modals.Last()));
        }

        internal static Page PopModal(Page page)
        {
            modals.Remove(page);
            page.SendDisappearing();
            Top?.SendAppearing();
            return page;
        }

        internal static void ClearModals()
        {
            modals.AsEnumerable().Reverse().ToList().ForEach(p => p.SendDisappearing());
            modals.Clear();
        }
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);

        bool appearing;

        public Page()
        {
            ToolbarItems = ChildCollection<ToolbarItem>();
        }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
        public FileImageSource Icon { get; set; }
        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } set { SetValue(IsBusyProperty, value); } }
        public Thickness Padding { get; set; }
        public IList<ToolbarItem> ToolbarItems { get; }
        public bool IsAppearing => appearing;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed()
        {
            return false;
        }

        internal virtual IEnumerable<Page> VisibleChildren => Enumerable.Empty<Page>();

        public void SendAppearing()
        {
            if (appearing)
            {
                return;
            }
            appearing = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            foreach (var child in VisibleChildren.ToList())
            {
                child.SendAppearing();
            }
        }

        public void SendDisappearing()
        {
            if (!appearing)
            {
                return;
            }
            foreach (var child in VisibleChildren.ToList())
            {
                child.SendDisappearing();
            }
            appearing = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        public bool SendBackButtonPressed()
        {
            return OnBackButtonPressed();
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Platform.AddAlert(new Alert { Page = this, Title = title, Message = message, Cancel = cancel });
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = await Platform.AddAlert(new Alert { Page = this, Title = title, Message = message, Accept = accept, Cancel = cancel });
            return answer != null && answer == accept;
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return Platform.AddAlert(new Alert
            {
                Page = this,
                Title = title,
                Cancel = cancel,
                Destruction = destruction,
                Buttons = buttons ?? new string[0]
            });
        }

        // Shows a page that becomes part of this one while this one is shown.
        internal void ShowChild(Page page)
        {
            if (page == null)
            {
                return;
            }
            if (IsRealized)
            {
                Platform.Realize(page, AllocatedWidth, AllocatedHeight);
            }
            if (appearing)
            {
                page.SendAppearing();
            }
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt(o, n));

        public View Content { get { return (View)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(NavigationPage), null);

        readonly List<Page> stack = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            Push(root);
        }

        public Color BarBackgroundColor { get; set; } = Color.Default;
        public Color BarTextColor { get; set; } = Color.Default;
        public Page CurrentPage => stack.LastOrDefault();
        internal IReadOnlyList<Page> Stack => stack.ToList();
        internal override IEnumerable<Page> VisibleChildren => stack.Count == 0 ? Enumerable.Empty<Page>() : new[] { CurrentPage };

        public static void SetHasNavigationBar(BindableObject page, bool value) { page.SetValue(HasNavigationBarProperty, value); }
        public static void SetHasBackButton(Page page, bool value) { page.SetValue(HasBackButtonProperty, value); }
        public static void SetBackButtonTitle(BindableObject page, string value) { page.SetValue(BackButtonTitleProperty, value); }

        void Push(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            if (stack.Contains(page))
            {
                throw new InvalidOperationException("Page must not already be in the navigation stack.");
            }
            stack.Add(page);
            page.Parent = this;
        }

        public Task PushAsync(Page page, bool animated = true)
        {
            var old = CurrentPage;
            Push(page);
            old?.SendDisappearing();
            ShowChild(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync(bool animated = true)
        {
            if (stack.Count <= 1)
            {
                return Task.FromResult<Page>(null);
            }
            var page = CurrentPage;
            stack.Remove(page);
            page.SendDisappearing();
            page.Parent = null;
            ShowChild(CurrentPage);
            return Task.FromResult(page);
        }

        public Task PopToRootAsync(bool animated = true)
        {
            if (stack.Count <= 1)
            {
                return Task.CompletedTask;
            }
            var top = CurrentPage;
            top.SendDisappearing();
            foreach (var page in stack.Skip(1).ToList())
            {
                stack.Remove(page);
                page.Parent = null;
            }
            ShowChild(CurrentPage);
            return Task.CompletedTask;
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed())
            {
                return true;
            }
            if (stack.Count > 1)
            {
                PopAsync();
                return true;
            }
            return false;
        }
    }

    public class MasterDetailPage : Page
    {
        public static readonly BindableProperty IsPresentedProperty = BindableProperty.Create(nameof(IsPresented), typeof(bool), typeof(MasterDetailPage), false,
            propertyChanged: (b, o, n) => ((MasterDetailPage)b).IsPresentedChanged?.Invoke(b, EventArgs.Empty));

        Page master;
        Page detail;

        public event EventHandler IsPresentedChanged;

        public bool IsPresented { get { return (bool)GetValue(IsPresentedProperty); } set { SetValue(IsPresentedProperty, value); } }
        internal override IEnumerable<Page> VisibleChildren => new[] { master, detail }.Where(p => p != null);

        public Page Master
        {
            get { return master; }
            set { Replace(ref master, value); }
        }

        public Page Detail
        {
            get { return detail; }
            set { Replace(ref detail, value); }
        }

        void Replace(ref Page field, Page value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (field == value)
            {
                return;
            }
            var old = field;
            field = value;
            old?.SendDisappearing();
            if (old != null && old.Parent == this)
            {
                old.Parent = null;
            }
            if (value != null)
            {
                value.Parent = this;
            }
            ShowChild(value);
            OnPropertyChanged(name);
        }

        protected override bool OnBackButtonPressed()
        {
            if (IsPresented)
            {
                IsPresented = false;
                return true;
            }
            return detail != null && detail.SendBackButtonPressed();
        }
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);

        public event EventHandler Clicked;

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public FileImageSource Icon { get; set; }
        public bool IsEnabled { get; set; } = true;

        // What a tap on the item does.
        public void Activate()
        {
            if (!IsEnabled)
            {
                return;
            }
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolbarItem : MenuItem
    {
    }

    [ContentProperty("MainPage")]
    public class Application : Element, IResourcesProvider
    {
        static Application current;
        Page mainPage;
        ResourceDictionary resources;

        public Application()
        {
            current = this;
            Navigator.ClearModals(); // a new application starts without the modal pages of the one before
        }

        public static Application Current
        {
            get { return current; }
            set { current = value; }
        }

        public Page MainPage
        {
            get { return mainPage; }
            set
            {
                if (mainPage == value)
                {
                    return;
                }
                var old = mainPage;
                mainPage = value;
                if (old != null && old.Parent == this)
                {
                    old.Parent = null;
                }
                if (value != null)
                {
                    value.Parent = this;
                }
                if (Platform.IsShown(this))
                {
                    Navigator.ClearModals();
                    old?.SendDisappearing();
                    if (value != null)
                    {
                        Platform.ShowPage(value);
                    }
                }
                OnPropertyChanged();
            }
        }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        bool IResourcesProvider.IsResourcesCreated => resources != null;

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }
    }
}
