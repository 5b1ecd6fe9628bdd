/*
 * Compiled XAML view that pushes write-only Text and Image values into its Title and Icon elements
 * and re-raises clicks as the parameterless Menu_Clicked event.
 */
using DrariRix.Extensions;
using DrariRix.Statics;
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DropDown : ContentView
	{
		public string Text 
		{
			set
			{
				Title.Text = value;
			}
		}

		public ImageSource Image
		{
			set
			{
				Icon.Source = value;
			}
		}

		public event MenuClickedHandler Menu_Clicked;

		public DropDown ()
		{
			InitializeComponent ();
		}

		private void OpenList_Clicked(object sender , EventArgs e)
		{
			// The null-conditional invoke skips raising when no handler is attached.
			Menu_Clicked?.Invoke();
		}

		public delegate void MenuClickedHandler();
	}
}
