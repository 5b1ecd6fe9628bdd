/*
 * Shows one privacy or disclaimer entry chosen on the settings page, putting the given heading and
 * description text into the page's two labels.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DrariRix.Helpers;
using DrariRix.Services;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;

namespace DrariRix.Pages.Settings
{
	[XamlCompilation(XamlCompilationOptions.Compile)]

	public partial class PrivacyPage : ContentPage
	{
		public PrivacyPage (String head, String description)
		{
			InitializeComponent();
			Header.Text = head;
			Description.Text = description;
		}

	}
}
