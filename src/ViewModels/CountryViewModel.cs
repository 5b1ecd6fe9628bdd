/*
 * Wraps the given countries in an ObservableCollection for binding. The constructor copies the
 * list, so later changes to it are not seen.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DrariRix.Models;

namespace DrariRix.ViewModels
{
    public class CountryViewModel
    {
        public ObservableCollection<Country> MenuItems { get; set; }

        public CountryViewModel(List<Country> countries)
        {
            MenuItems = new ObservableCollection<Country>(countries);
        }
    }
}
