/*
 * Menu page that binds to a new menu view model and exposes its list view through a public field.
 * Each time it appears, it refreshes the header image, company name and version text from the
 * current profile.
 */
using DrariRix.Services;
using DrariRix.ViewModels;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.MainMenu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainMenuPageMaster : ContentPage
    {
        public ListView ListView;

        public MainMenuPageMaster()
        {
            InitializeComponent();

            BindingContext = new MainMenuViewModel();
            // Assigned after InitializeComponent, which creates MenuItemsListView.
            ListView = MenuItemsListView;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The file name is "c" followed by the parent's CompanyImage value. The bytes are read
            // inside the stream factory, when the image loads.
            HeaderImage.Source = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IFileManager>().LoadBytesFromFile("c" + Helpers.Helpers.GetProfile().Parent.CompanyImage)));
            HeaderText.Text = Helpers.Helpers.GetProfile().Parent.CompanyName;

            Version.Text = "App Version: v" + App.AppVersion;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
