/*
 * Fixed main menu entries for binding, shown in list order. Ids do not follow that order:
 * Noticeboard has Id 9 but sits between Bus Attendance (3) and Notifications (4). From there on,
 * an entry's Id and its position differ, so a choice must be read by Id.
 */
using System.Collections.ObjectModel;
using DrariRix.Models;

namespace DrariRix.ViewModels
{
    public class MainMenuViewModel
    {
        public ObservableCollection<MainMenuItem> MenuItems { get; set; }

        public MainMenuViewModel()
        {
            MenuItems = new ObservableCollection<MainMenuItem>
            {
                new MainMenuItem { Id = 0, Title = "Dashboard" },
                new MainMenuItem { Id = 1, Title = "User Profile" },
                new MainMenuItem { Id = 2, Title = "Transport Info" },
                new MainMenuItem { Id = 3, Title = "Bus Attendance" },
                new MainMenuItem { Id = 9, Title = "Noticeboard" },
                new MainMenuItem { Id = 4, Title = "Notifications" },
                new MainMenuItem { Id = 5, Title = "About Us" },
                new MainMenuItem { Id = 6, Title = "Need Help?" },
                new MainMenuItem { Id = 7, Title = "My Preferences" },
                new MainMenuItem { Id = 8, Title = "Sign Out" }
            };
        }
    }
}
