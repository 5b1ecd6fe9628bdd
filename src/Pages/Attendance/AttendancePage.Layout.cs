/*
 * Builds the attendance page's whole control tree in code and keeps references to the controls in
 * fields so other code can fill in and show or hide them. InitializeComponent runs top to bottom:
 * it creates a top bar, a hidden child selector, an overview scroll view, and a hidden grouped
 * history list, then stacks them as the page content. CreateProfileGrid and CreateTripView are
 * each called twice, so the overview and the history header get separate controls. Small factory
 * methods give the labels, icons and images a uniform style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using DrariRix.Models;
using DrariRix.Statics;
using DrariRix.ViewModels;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.Attendance
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AttendancePage : ContentPage
	{
        #region LAYOUT

        /// <summary>
        /// These fields are assigned only in InitializeComponent, many of them through out
        /// parameters. Fields ending in 1 belong to the profile copy in the history list header,
        /// and the unsuffixed ones belong to the overview.
        /// </summary>
        AttendancePage AttendancePg;
        Label Welcome;
        Label Date;
        AbsoluteLayout CSMV;
        DrariRix.Views.ChildSelectView CSV;
        ScrollView AttendanceOverviewView;
        Grid ProfileView;
        Image StudentPhoto;
        Label StudentName;
        Label StudentId;
        Label StudentClass;
        Label StudentSchool;
        ImageButton InfoBtn;
        StackLayout MorningView;
        SfChart HTSChart;
        DoughnutSeries HTSPie;
        Label HTSUsedBus;
        Label HTSMissedBus;
        StackLayout AfternoonView;
        SfChart STHChart;
        DoughnutSeries STHPie;
        Label STHUsedBus;
        Label STHMissedBus;
        ListView AttendanceHistoryView;
        Grid ProfileView1;
        Image StudentPhoto1;
        Label StudentName1;
        Label StudentId1;
        Label StudentClass1;
        Label StudentSchool1;
        ImageButton InfoBtn1;

        /// <summary>
        /// The overview scroll view is the only main area left visible at first: CSMV, both trip
        /// views and the history list all start hidden. The two pie colours are shared by both
        /// doughnut series and are also stored under the "PieColors" resource key.
        /// </summary>
        void InitializeComponent()
        {
            AttendancePg = this;

            var pieColors = new ChartColorCollection { Color.FromHex("#E85140"), Color.FromHex("#54BF60") };
            Resources = new ResourceDictionary();
            Resources.Add("PieColors", pieColors);
            BackgroundColor = Palette.CustomWhite;
            Visual = VisualMarker.Material;

            var historyItem = new ToolbarItem { Text = "History" };
            historyItem.Clicked += History_Clicked;
            ToolbarItems.Add(historyItem);

            // top bar with greeting and date
            Welcome = new Label
            {
                HeightRequest = 40,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(15, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start
            };
            Date = new Label
            {
                HeightRequest = 40,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 15, 0),
                VerticalOptions = LayoutOptions.Start
            };
            var topBar = new Grid
            {
                HeightRequest = 40,
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Palette.MainTheme
            };
            topBar.Children.Add(Welcome);
            topBar.Children.Add(Date);

            // child selector
            CSV = new DrariRix.Views.ChildSelectView
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(15, 0, 15, 0)
            };
            var childScroll = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                Content = CSV
            };
            AbsoluteLayout.SetLayoutFlags(childScroll, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(childScroll, new Rectangle(0, 0, 1, 1));
            CSMV = new AbsoluteLayout
            {
                IsVisible = false,
                MinimumHeightRequest = 60,
                HeightRequest = 60
            };
            CSMV.Children.Add(childScroll);

            // overview
            ProfileView = CreateProfileGrid(out StudentPhoto, out StudentName, out StudentId, out StudentClass, out StudentSchool, out InfoBtn);
            ProfileView.ColumnSpacing = 20;

            var lastDays = new Label
            {
                Text = "Last 30 Days",
                TextColor = Palette.AltTheme,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            MorningView = CreateTripView("Home to School", pieColors, false, out HTSChart, out HTSPie, out HTSUsedBus, out HTSMissedBus);
            AfternoonView = CreateTripView("School to Home", pieColors, true, out STHChart, out STHPie, out STHUsedBus, out STHMissedBus);

            var overviewStack = new StackLayout
            {
                Spacing = 10,
                Children = { ProfileView, lastDays, MorningView, AfternoonView }
            };
            AttendanceOverviewView = new ScrollView
            {
                Content = new Frame
                {
                    Margin = new Thickness(10),
                    Padding = new Thickness(10),
                    Content = overviewStack
                }
            };

            // history
            ProfileView1 = CreateProfileGrid(out StudentPhoto1, out StudentName1, out StudentId1, out StudentClass1, out StudentSchool1, out InfoBtn1);
            ProfileView1.RowSpacing = 0;

            var historyHeader = new StackLayout
            {
                Spacing = 10,
                Children =
                {
                    ProfileView1,
                    new BoxView { HeightRequest = 1, BackgroundColor = Color.Silver }
                }
            };

            AttendanceHistoryView = new ListView
            {
                BackgroundColor = Color.Transparent,
                Margin = new Thickness(15, 0, 15, 0),
                HasUnevenRows = true,
                SelectionMode = ListViewSelectionMode.None,
                IsGroupingEnabled = true,
                GroupDisplayBinding = new Binding("Date"),
                IsVisible = false,
                Header = historyHeader,
                ItemTemplate = CreateDetailRowTemplate(),
                Footer = new Label()
            };
            AttendanceHistoryView.ItemTapped += Handle_ItemTapped;

            Content = new StackLayout
            {
                Spacing = 10,
                Children = { topBar, CSMV, AttendanceOverviewView, AttendanceHistoryView }
            };
        }

        /// <summary>
        /// Lays out a 4×4 grid. Row 0 holds the photo and name, and rows 1–3 hold an icon, a
        /// caption and a value. The columns share width 1:3:6:1, so 330 units of width, not
        /// counting spacing, gives 30, 90, 180 and 30. Rows 0 and 3 size to their content, and rows
        /// 1 and 2 split the rest evenly.
        /// </summary>
        Grid CreateProfileGrid(out Image photo, out Label name, out Label id, out Label currentClass, out Label school, out ImageButton infoBtn)
        {
            var grid = new Grid { Padding = new Thickness(5) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            photo = new Image
            {
                StyleClass = new List<string> { "Circle" },
                HeightRequest = 70,
                WidthRequest = 70,
                Aspect = Aspect.AspectFill,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            name = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Palette.CustomGray,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.WordWrap
            };
            var nameRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 20,
                Children = { photo, name }
            };
            // Children.Add takes the column first and then the row. Here the name row sits in
            // column 0, row 0, and spans all four columns.
            grid.Children.Add(nameRow, 0, 0);
            Grid.SetColumnSpan(nameRow, 4);

            grid.Children.Add(CreateRowIcon("Assets.id-icon.png"), 0, 1);
            grid.Children.Add(CreateRowIcon("Assets.class-icon.png"), 0, 2);
            grid.Children.Add(CreateRowIcon("Assets.school-icon.png"), 0, 3);

            grid.Children.Add(CreateRowCaption("ID:"), 1, 1);
            grid.Children.Add(CreateRowCaption("Class:"), 1, 2);
            grid.Children.Add(CreateRowCaption("School:"), 1, 3);

            id = CreateRowValue(LineBreakMode.NoWrap);
            grid.Children.Add(id, 2, 1);
            currentClass = CreateRowValue(LineBreakMode.NoWrap);
            grid.Children.Add(currentClass, 2, 2);
            // The school value can wrap, and it spans columns 2–3. Column 3 is free in row 3
            // because the info button covers only rows 1–2.
            school = CreateRowValue(LineBreakMode.WordWrap);
            grid.Children.Add(school, 2, 3);
            Grid.SetColumnSpan(school, 2);

            infoBtn = new ImageButton
            {
                BackgroundColor = Color.Transparent,
                StyleId = "InfoBtn",
                HeightRequest = 25,
                WidthRequest = 25,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Source = AssetImage("Assets.info.png")
            };
            // Both profile copies send their info button to the same Handle_Clicked handler.
            infoBtn.Clicked += Handle_Clicked;
            grid.Children.Add(infoBtn, 3, 1);
            Grid.SetRowSpan(infoBtn, 2);

            return grid;
        }

        /// <summary>
        /// Returns a hidden stack made of a separator, a title, a doughnut chart and a two-column
        /// count grid, and hands back the chart, series and count labels through out parameters.
        /// The series reads the Key and Value of each item, such as KeyValuePair entries. Custom
        /// brushes are used in point order, so the first point gets the first colour.
        /// </summary>
        StackLayout CreateTripView(string title, ChartColorCollection pieColors, bool whiteMarkerLabels, out SfChart chart, out DoughnutSeries pie, out Label usedBus, out Label missedBus)
        {
            var titleLabel = new Label
            {
                Text = title,
                TextColor = Palette.CustomGray,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            // With the "0" format, percentage labels show no decimals, so a 2-of-3 share shows as
            // 67. The afternoon view passes true, which turns these labels white.
            var markerLabelStyle = new DataMarkerLabelStyle { LabelFormat = "0" };
            if (whiteMarkerLabels)
                markerLabelStyle.TextColor = Color.White;

            pie = new DoughnutSeries
            {
                XBindingPath = "Key",
                YBindingPath = "Value",
                EnableTooltip = true,
                EnableAnimation = true,
                LegendIcon = ChartLegendIcon.Circle,
                StrokeWidth = 1,
                StrokeColor = Color.White,
                ColorModel = new ChartColorModel
                {
                    Palette = ChartColorPalette.Custom,
                    CustomBrushes = pieColors
                },
                DataMarker = new ChartDataMarker
                {
                    ShowLabel = true,
                    LabelContent = LabelContent.Percentage,
                    MarkerColor = Color.Transparent,
                    LabelStyle = markerLabelStyle
                }
            };

            chart = new SfChart
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 200,
                Legend = new ChartLegend
                {
                    IconHeight = 14,
                    IconWidth = 14,
                    OverflowMode = ChartLegendOverflowMode.Scroll,
                    DockPosition = LegendPlacement.Bottom
                }
            };
            chart.Series.Add(pie);

            usedBus = CreateCountLabel(Color.Green);
            missedBus = CreateCountLabel(Color.Red);

            // The rows split the height 7:3, so a height of 100 gives 70 for the counts and 30 for
            // the captions. The missed count goes in column 0 and the used count in column 1, and
            // each caption must stay in the same column as its count.
            var counts = new Grid();
            counts.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7, GridUnitType.Star) });
            counts.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            counts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            counts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            counts.Children.Add(usedBus, 1, 0);
            counts.Children.Add(missedBus, 0, 0);
            counts.Children.Add(CreateCountCaption("Used Bus"), 1, 1);
            counts.Children.Add(CreateCountCaption("Missed Bus"), 0, 1);

            return new StackLayout
            {
                IsVisible = false,
                Children =
                {
                    new BoxView { HeightRequest = 1, BackgroundColor = Color.Silver },
                    titleLabel,
                    chart,
                    counts
                }
            };
        }

        Image CreateRowIcon(string source)
        {
            return new Image
            {
                Source = AssetImage(source),
                HeightRequest = 20,
                WidthRequest = 20,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Start
            };
        }

        Label CreateRowCaption(string text)
        {
            return new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                Text = text,
                TextColor = Palette.CustomGray,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
        }

        Label CreateRowValue(LineBreakMode lineBreakMode)
        {
            return new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Palette.CustomGray,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = lineBreakMode,
                FontAttributes = FontAttributes.Bold
            };
        }

        Label CreateCountLabel(Color color)
        {
            return new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = color,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };
        }

        Label CreateCountCaption(string text)
        {
            return new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = text,
                TextColor = Palette.CustomGray,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
            };
        }

        /// <summary>
        /// Uses the XAML image markup extension from code and passes a null service provider. The
        /// cast throws if the extension returns something other than an ImageSource.
        /// </summary>
        ImageSource AssetImage(string source)
        {
            return (ImageSource)new DrariRix.Extensions.ImageExtension { Source = source }.ProvideValue(null);
        }

        #endregion

    }
}
