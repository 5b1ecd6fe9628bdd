// Stand-in for the Syncfusion packages (Licensing, Buttons, SfChart, SfProgressBar, SfCalendar): the controls keep their data; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        //The key given; nothing else is done with it.
        public static string LicenseKey { get; private set; }

        public static void RegisterLicense(string key)
        {
            LicenseKey = key;
        }
    }
}

namespace Syncfusion.XForms.Buttons
{
    public class SelectionChangedEventArgs : EventArgs
    {
        public int Index { get; set; }
    }

    /// <summary>
    /// Unlike Syncfusion's control, its properties here are plain ones with no BindableProperty
    /// fields such as SelectedIndexProperty, so SetBinding cannot target them.
    /// </summary>
    public class SfSegmentedControl : View
    {
        int selectedIndex = -1;

        public IEnumerable ItemsSource { get; set; }

        //Selecting a segment raises SelectionChanged.
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (selectedIndex == value)
                    return;

                selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs { Index = value });
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }
}

namespace Syncfusion.XForms.ProgressBar
{
    public class RangeColor
    {
        public bool IsGradient { get; set; }
        public Color Color { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
    }

    public class RangeColorCollection : ObservableCollection<RangeColor>
    {
    }

    /// <summary>
    /// Progress and the range values are plain properties here, not Syncfusion's bindable ones such
    /// as ProgressProperty, and setting Progress neither animates nor raises a change event.
    /// </summary>
    public class SfLinearProgressBar : View
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public double Progress { get; set; }
        public RangeColorCollection RangeColors { get; } = new RangeColorCollection();
    }
}

namespace Syncfusion.SfCalendar.XForms
{
    public class CalendarInlineEvent
    {
        public string Subject { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsAllDay { get; set; }
        public Color Color { get; set; }
    }

    public class CalendarEventCollection : ObservableCollection<CalendarInlineEvent>
    {
    }

    public class SfCalendar : View
    {
        public CalendarEventCollection DataSource { get; set; }
    }
}

namespace Syncfusion.SfChart.XForms
{
    public enum ChartColorPalette
    {
        Metro,
        Custom
    }

    public enum ChartLegendIcon
    {
        Rectangle,
        Circle
    }

    public enum LabelContent
    {
        YValue,
        Percentage
    }

    public enum ChartLegendOverflowMode
    {
        Wrap,
        Scroll
    }

    public enum LegendPlacement
    {
        Top,
        Bottom,
        Left,
        Right
    }

    public class ChartColorCollection : List<Color>
    {
    }

    public class ChartColorModel
    {
        public ChartColorPalette Palette { get; set; }
        public ChartColorCollection CustomBrushes { get; set; }
    }

    public class DataMarkerLabelStyle
    {
        public string LabelFormat { get; set; }
        public Color TextColor { get; set; }
    }

    public class ChartDataMarker
    {
        public bool ShowLabel { get; set; }
        public LabelContent LabelContent { get; set; }
        public Color MarkerColor { get; set; }
        public DataMarkerLabelStyle LabelStyle { get; set; }
    }

    public class ChartLegend
    {
        public double IconHeight { get; set; }
        public double IconWidth { get; set; }
        public ChartLegendOverflowMode OverflowMode { get; set; }
        public LegendPlacement DockPosition { get; set; }
    }

    public abstract class ChartSeries : BindableObject
    {
        public IEnumerable ItemsSource { get; set; }
        public string XBindingPath { get; set; }
        public bool EnableTooltip { get; set; }
        public bool EnableAnimation { get; set; }
        public ChartLegendIcon LegendIcon { get; set; }
        public ChartColorModel ColorModel { get; set; }
        public ChartDataMarker DataMarker { get; set; }
    }

    public class DoughnutSeries : ChartSeries
    {
        public string YBindingPath { get; set; }
        public double StrokeWidth { get; set; }
        public Color StrokeColor { get; set; }
    }

    public class SfChart : View
    {
        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();
        public ChartLegend Legend { get; set; }
    }
}
