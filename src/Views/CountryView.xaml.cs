/*
 * Shows a modal list of countries that the user can filter by typing, and reports the tapped
 * country to subscribers before closing. The constructor loads the country data once into a field
 * and binds a view model to it. Each search text change rebuilds the view model from that same
 * field, either filtered or in full. Selecting an item raises the event and then pops the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AppCenter.Analytics;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DrariRix.Extensions;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Statics;
using DrariRix.ViewModels;
using DrariRix.Services;

namespace DrariRix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CountryView : ContentPage
    {
        /// <summary>
        /// The full unfiltered list. Every search filters from it rather than from the previous
        /// result, so deleting characters widens the results again.
        /// </summary>
        readonly Countries data;

        public delegate void CountrySelectedHandler(Country country);
        /// <summary>
        /// Subscribers receive the chosen country synchronously, before the page starts to pop.
        /// </summary>
        public event CountrySelectedHandler Country_Selected;

        public CountryView()
        {
            // The status bar is styled only on phone and tablet idioms.
            if (Device.Idiom == TargetIdiom.Phone || Device.Idiom == TargetIdiom.Tablet)
            {
                DependencyService.Get<IUserInterface>().SetStatusBar(Palette.AltTheme, false);
            }

            InitializeComponent();

            ToolbarItem backButton = new ToolbarItem()
            {
                Text = "Back"
            };

            backButton.Clicked += (sender, e) => 
            {
                Navigation.PopModalAsync();
            };

            ToolbarItems.Add(backButton);

            Analytics.TrackEvent("Country Selection View Opened");

            data = Helpers.Helpers.GetCountries();
            if (data == null) { return; }
            // With null or empty data no binding context is set, so the list stays empty.
            if (data.List == null || data.List.Count == 0) { return; }

            BindingContext = new CountryViewModel(data.List);
        }

        void CountriesListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            Country country = e.SelectedItem as Country;
            Analytics.TrackEvent($"Country named {country.Name} Selected.");

            Country_Selected?.Invoke(country);
            Navigation.PopModalAsync(true);
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            List<Country> filteredlist = new List<Country>();

            if (SearchBar.Text.Length > 0)
            {
                // A country matches when any of five fields starts with the typed text, ignoring
                // case; for example, "fr" matches a Name of "France". Null fields become empty
                // strings and so never match non-empty text.
                filteredlist = data.List
                    .Where(x =>
                        (x.Name ?? string.Empty).StartsWith(SearchBar.Text, StringComparison.InvariantCultureIgnoreCase)
                        || (x.NativeName ?? string.Empty).StartsWith(SearchBar.Text, StringComparison.InvariantCultureIgnoreCase)
                        || (x.NumericCode ?? string.Empty).StartsWith(SearchBar.Text, StringComparison.InvariantCultureIgnoreCase)
                        || (x.AlphaCode ?? string.Empty).StartsWith(SearchBar.Text, StringComparison.InvariantCultureIgnoreCase)
                        || (x.ShortName ?? string.Empty).StartsWith(SearchBar.Text, StringComparison.InvariantCultureIgnoreCase)
                    )
                    .ToList();

                BindingContext = new CountryViewModel(filteredlist);
            }
            else
            {
                // Clearing the text restores the full list.
                BindingContext = new CountryViewModel(data.List);
            }
        }
        private void SearchBar_SearchButtonPressed(object sender, EventArgs e)
        {
        }
    }
}
