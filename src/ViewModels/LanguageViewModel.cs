/*
 * Three fixed language entries for a bindable list, with Ids 0 to 2 in display order. The first
 * means the system default.
 */
using System.Collections.ObjectModel;
using DrariRix.Models;

namespace DrariRix.ViewModels
{
    public class LanguageViewModel
    {
        public ObservableCollection<Item> MenuItems { get; set; }

        public LanguageViewModel()
        {
            MenuItems = new ObservableCollection<Item>
            {
                new Item { Id = 0, Title = "System Default" },
                new Item { Id = 1, Title = "English" },
                new Item { Id = 2, Title = "العربية" }
            };
        }
    }
}
