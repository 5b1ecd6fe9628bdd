/*
 * Shows a Google map in one of two modes. With a location string, it parses "latitude,longitude",
 * draws a 20 m circle coloured by status and adds a fixed pin. With a student id, it follows a
 * bus: OnAppearing calls StartTracking, which posts the student id and trip type, and the response
 * handler updates the bus pin through ShowMap, then requests again while IsKeepRunning is true.
 * After 10 consecutive failed responses, polling stops and StartTimer checks connectivity every 3
 * seconds to resume. OnDisappearing nulls TrackingService, so later responses and timer ticks stop
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Connectivity;
using DrariRix.Helpers;
using DrariRix.Services;
using DrariRix.Statics;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;
using Point = Xamarin.Forms.Point;

namespace DrariRix.Pages.Maps
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MapPage : ContentPage
	{
		/// <summary>
		/// "latitude,longitude" text; in live mode it holds the last drawn bus position, which
		/// ShowMap compares against to skip unchanged fixes.
		/// </summary>
		string Location;
		string Details;
		string Status;
		string StudentId;
		string TripWay;
		string PinLabel;
		/// <summary>
		/// False until the first good tracking response reveals the map; OnAppearing resets it.
		/// </summary>
		bool IsInitialized;
		/// <summary>
		/// True while the camera follows the bus; a user gesture clears it and the center button
		/// sets it again.
		/// </summary>
		bool IsAutoMoveCamera;

		Pin BusPin;
		bool IsKeepRunning;
		bool IsLiveTracking;
		/// <summary>
		/// Consecutive failed responses; reaching 10 switches to the connectivity timer.
		/// </summary>
		int RetryCount;
		/// <summary>
		/// Current request service; responses from any other instance are ignored, and null tells
		/// the handler and timer to stop.
		/// </summary>
		HttpServices TrackingService;

		/// <summary>
		/// Position of the last drawn fix for the bearing; it starts at 0,0, so the first bearing
		/// is measured from there.
		/// </summary>
		double PreviousLatitude;
		double PreviousLongitude;

		double Latitude;
		double Longitude;

		public MapPage (string location, string title, string details, string status)
		{
			IsKeepRunning = true;

			InitializeComponent ();
			Analytics.TrackEvent("Load Map to see child's pick/drop/company location.");
			Location = location;
			Details = details;
			PinLabel = title;
			Status = status;
			IsInitialized = false;

			// Uses the first word of the title, e.g. "First Last" gives "First's Location".
			base.Title = $"{title?.Split(' ')?.ElementAt(0)?.Trim()}'s Location";

			LoadMaps ();
		}
		void LoadMaps()
        {
			// Expects invariant-culture text such as "24.7,46.6", giving 24.7 and 46.6; a missing
			// comma or a null Location throws here.
			Latitude = double.Parse(Location?.Split(',')?.ElementAt(0), System.Globalization.CultureInfo.InvariantCulture);
			Longitude = double.Parse(Location?.Split(',')?.ElementAt(1), System.Globalization.CultureInfo.InvariantCulture);

			Map.InitialCameraUpdate = CameraUpdateFactory.NewPositionZoom (new Position (Latitude, Longitude), 15);

			var circle = new Circle
			{
				FillColor = Color.FromRgba(17, 191, 40, 100),
				StrokeColor = Color.DarkGreen,
				StrokeWidth = 3,
				Center = new Position (Latitude, Longitude),
				Radius = Distance.FromMeters (20)
			};
			// Status "3" draws red with a maroon edge and any other value draws green; a null
			// Status throws.
			if (Status.Equals ("3")) {
				circle.FillColor = Color.FromRgba (255, 0, 0, 100);
				circle.StrokeColor = Color.Maroon;
			} else {
				circle.FillColor = Color.FromRgba (17, 191, 40, 100);
				circle.StrokeColor = Color.DarkGreen;
			}
			Map.Circles.Add(circle);

			var pin = new Pin
			{
				Label = PinLabel,
				Address = Details,
				Position = new Position (Latitude, Longitude),
				Flat = true,
				Icon = BitmapDescriptorFactory.FromStream(Helpers.Helpers.GetFileFromResource("Images/Assets/pin.png"))
			};
			Map.MoveCamera(
				CameraUpdateFactory.NewPositionZoom(
					new Position(Latitude, Longitude), 15));
			// Repeats the camera move from the main-thread queue, after the constructor's current
			// work has finished.
			Device.BeginInvokeOnMainThread(() =>
			{
				Map.MoveCamera(
				CameraUpdateFactory.NewPositionZoom(
					new Position(Latitude, Longitude), 15));
			});
			Map.Pins.Add (pin);
		}

		/// <summary>
		/// Only prepares the live page; polling begins in OnAppearing.
		/// </summary>
		public MapPage(string title, string studentId, string tripWay)
		{
			IsKeepRunning = true;

			InitializeComponent();
			Analytics.TrackEvent("Load Map to see live bus tracking.");

			IsLiveTracking = true;
			IsKeepRunning = true;
			IsInitialized = false;
			IsAutoMoveCamera = true;

			// The loading dialog and hidden map stay until the first successful response, around
			// the IsInitialized block.
			UserDialogs.Instance.ShowLoading("Getting Details ... ");
			Map.Opacity = 0;
			Map.IsVisible = false;

			IsBusy = true;

			Location = string.Empty;
			Details = string.Empty;
			PinLabel = title;
			Status = string.Empty;
			TripWay = tripWay;
			StudentId = studentId;

			base.Title = $"{title?.Split(' ')?.ElementAt(0)}'s Bus";

			// The centred anchor keeps the icon on the bus position while ShowMap rotates it.
			BusPin = new Pin
			{
				Label = PinLabel,
				Anchor = new Point(0.5, 0.5),
				Icon = BitmapDescriptorFactory.FromStream(Helpers.Helpers.GetFileFromResource("Images/Assets/track-bus.png")),
				Flat = true
			};
			Map.Pins.Add(BusPin);

			RetryCount = 0;
		}

		/// <summary>
		/// Runs as async void, so callers do not wait and errors are only logged. Each call creates
		/// a new service and makes it current, and the result arrives through OnDataReceive rather
		/// than from the await.
		/// </summary>
		async void StartTracking()
        {
			try
			{
				IsBusy = true;
				var trackingDataService = TrackingService = new HttpServices();
				trackingDataService.OnDataReceive += TrackingDataService_OnDataReceive;
				await trackingDataService.GetData(
					$"{Constant.ServiceURL}fleetview_v1",
						new Dictionary<string, string> {
							{ "student_id", StudentId },
							{ "type", TripWay },
						}, HttpMethod.Post);
			}
			catch(Exception exception)
			{
				Crashes.TrackError(exception, Helpers.Helpers.GetCrashInfoDictionary("StartTracking()", "Loading Bus Tracking data got failed on on Service Request.", exception.Message, "MapPage"));
			}
			finally
			{
				IsBusy = false;
			}
        }
		async void TrackingDataService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
		{
			// This return comes before the try, so its finally does not run and a stale response
			// does not schedule another request.
			if (sender != TrackingService) return;
			try
			{
				if (response != null && response.IsSuccessStatusCode)
				{
					var responseStr = await response.Content.ReadAsStringAsync();
					if (responseStr != null)
					{
						TrackBus busData = JsonConvert.DeserializeObject<TrackBus>(responseStr);
						if (busData != null)
						{
							// Student statuses "2", "3" or "5", or an empty fleet list, end
							// polling and pop the page. Execution still continues below, where
							// ShowMap returns early on an empty fleet.
							if (busData.StudentStatus.Equals("2") || busData.StudentStatus.Equals("3") || busData.StudentStatus.Equals("5") || busData.FleetInfo.Count == 0)
							{
								IsKeepRunning = false;
								// An "error" status or a dropped student shows the dropped message
								// and "3" shows the missed-bus message. An empty fleet with any
								// other status pops without a message.
								if (busData.Status.ToLower().Equals("error") || busData.StudentStatus.Equals("2") || busData.StudentStatus.Equals("5"))
								{
									await DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "No bus tracking available because this child is already dropped.", DrariRix.Resources.Languages.AppResources.OK);
								}
								else if (busData.StudentStatus.Equals("3"))
								{
									await DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "No tracking available because, this child has missed the school bus.", DrariRix.Resources.Languages.AppResources.OK);
								}
								await Navigation.PopAsync();
							}
							if (!IsInitialized)
							{
								// Jumps to the first fleet fix at zoom 16, but only when its
								// coordinates pass IsLocationAvailable.
								Device.BeginInvokeOnMainThread(async () =>
								{
									if (busData?.FleetInfo?.Count > 0 && Helpers.Helpers.IsLocationAvailable(busData?.FleetInfo?.ElementAt(0)?.Latitude + "," + busData?.FleetInfo?.ElementAt(0)?.Longitude))
									{
										await Map.MoveCamera(CameraUpdateFactory.NewPositionZoom
											(new Position(double.Parse(busData?.FleetInfo?.ElementAt(0)?.Latitude, System.Globalization.CultureInfo.InvariantCulture), double.Parse(busData?.FleetInfo?.ElementAt(0)?.Longitude, System.Globalization.CultureInfo.InvariantCulture)),
												16));
									}
								});
								IsInitialized = true;
								UserDialogs.Instance.HideLoading();
								Map.IsVisible = true;
								await Map.FadeTo(1, 100);
							}
							ShowMap(busData);
							// Any parsed response clears the failure count, so only consecutive
							// failures reach 10.
							RetryCount = 0;
						}
						else
						{
							RetryCount++;
						}
					}
                    else
                    {
						RetryCount++;
                    }
				}
                else
                {
					RetryCount++;
				}
			}
			catch (Exception exception)
			{
				Crashes.TrackError(exception, Helpers.Helpers.GetCrashInfoDictionary("TrackingDataService_OnDataReceive()", "Loading Bus Tracking data got failed on on Service Response.", exception.Message, "MapPage"));
				RetryCount++;
			}
			finally
			{
				IsBusy = false;

				// IsKeepRunning is set false here, so the check below does not also call
				// StartTracking.
				if (RetryCount >= 10)
				{
					IsKeepRunning = false;
					StartTimer();
				}

				if (IsKeepRunning)
				{
					StartTracking();
				}
			}
		}
		void StartTimer()
		{
			// Returns false to stop ticking if the page was left. When connected, it resets and
			// resumes polling once; otherwise it keeps checking every 3 seconds.
			Device.StartTimer(TimeSpan.FromSeconds(3), () =>
			{
				if (TrackingService == null) return false;
				if (CrossConnectivity.Current.IsConnected)
				{
					RetryCount = 0;
					IsKeepRunning = true;
					StartTracking();
					return false;
				}
				return true;
			});
		}

		void ShowMap(TrackBus data)
        {
			// An empty fleet or unusable coordinates leave the pin where it is.
			if (data?.FleetInfo?.Count == 0 || !Helpers.Helpers.IsLocationAvailable(data?.FleetInfo?.ElementAt(0)?.Latitude + "," + data?.FleetInfo?.ElementAt(0)?.Longitude))
			{
				return;
            }
			Latitude = double.Parse(data?.FleetInfo?.ElementAt(0)?.Latitude, System.Globalization.CultureInfo.InvariantCulture);
			Longitude = double.Parse(data?.FleetInfo?.ElementAt(0)?.Longitude, System.Globalization.CultureInfo.InvariantCulture);

			// Formatted with the current culture, the same way as on the line that stores
			// Location, so equal text means an unchanged fix. In live mode Location starts empty,
			// so the first fix always draws.
			if (string.Format("{0},{1}", Latitude, Longitude).Equals(Location))
				return;

			Device.BeginInvokeOnMainThread(async () =>
			{
				if (IsAutoMoveCamera)
					await Map.AnimateCamera(CameraUpdateFactory.NewPosition(new Position(Latitude, Longitude)), TimeSpan.FromSeconds(2.5));
			});

			var bearing = (float)Helpers.Helpers.GetHeadingBetweenTwoGeoPoints(PreviousLatitude, PreviousLongitude, Latitude, Longitude);

			// Rotation changes only for a new bearing that is not exactly zero, so a zero result
			// keeps the last heading.
			if (Math.Abs(BusPin.Rotation - bearing) > float.Epsilon && Math.Abs(bearing) > float.Epsilon)
			{
				BusPin.Rotation = bearing;
			}

			BusPin.Position = new Position(Latitude, Longitude);
			BusPin.Label = PinLabel;
			BusPin.Address = $"Last Updated: {data?.FleetInfo?.ElementAt(0)?.Time}";

			PreviousLatitude = Latitude;
			PreviousLongitude = Longitude;
			Location = string.Format("{0},{1}", Latitude, Longitude);
		}
		async void Handle_CameraMoveStarted(object sender, CameraMoveStartedEventArgs e)
		{
			// Only user gestures stop follow mode and show the center button; programmatic camera
			// moves do not.
			if (e.IsGesture)
			{
				Analytics.TrackEvent("Map Scrolled or Zoomed In/Out");
				IsAutoMoveCamera = false;
				await CenterBtn.FadeTo(1, 100, Easing.Linear);
			}
		}
		/// <summary>
		/// Recentres over 1 second on the last fix that ShowMap stored, resumes following and hides
		/// the button.
		/// </summary>
		async void OnTapGestureRecognizerTapped(object sender, EventArgs args)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				await Map.AnimateCamera(CameraUpdateFactory.NewPosition(new Position(Latitude, Longitude)), TimeSpan.FromSeconds(1));
			});

			IsAutoMoveCamera = true;
			await CenterBtn.FadeTo(0, 100, Easing.Linear);
			Analytics.TrackEvent("Follow Bus Button Clicked");
		}
		protected override void OnAppearing()
		{
			base.OnAppearing();
			Analytics.TrackEvent("Map Page Loaded");
			// Every appearance in live mode resets state and restarts polling with a fresh
			// service.
			if (IsLiveTracking)
            {
				IsInitialized = false;
				IsKeepRunning = true;
				IsAutoMoveCamera = true;

				UserDialogs.Instance.ShowLoading("Getting Details ... ");
				Map.Opacity = 0;
				Map.IsVisible = false;

				IsBusy = true;
				StartTracking();
			}
		}
		protected override void OnDisappearing()
		{
			Analytics.TrackEvent("Map Page Unloaded");
			IsKeepRunning = false;
			// Pending responses now fail the sender check, and the reconnect timer ends on its
			// next tick.
			TrackingService = null;
			base.OnDisappearing();
		}
		void Handle_ValueChanged(object sender, SegmentedControl.FormsPlugin.Abstractions.ValueChangedEventArgs e)
		{
			Analytics.TrackEvent("Map Type Changed.");
			// Segments 0 to 3 select Street, Terrain, Satellite and Hybrid. The two imagery types
			// use the main tint and the others use the alternate tint; any other value changes
			// nothing.
			switch (e.NewValue)
			{
				case 0:
					Map.MapType = MapType.Street;
					MapViewSwitch.TintColor = Palette.AltTheme;
					break;
				case 1:
					Map.MapType = MapType.Terrain;
					MapViewSwitch.TintColor = Palette.AltTheme;
					break;
				case 2:
					Map.MapType = MapType.Satellite;
					MapViewSwitch.TintColor = Palette.MainTheme;
					break;
				case 3:
					Map.MapType = MapType.Hybrid;
					MapViewSwitch.TintColor = Palette.MainTheme;
					break;
			}
		}
	}
}
