// Stand-in for the SegmentedControl.FormsPlugin package: the segments and the selected one; selecting a segment raises ValueChanged.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace SegmentedControl.FormsPlugin.Abstractions
{
    public class ValueChangedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }

    public class SegmentedControlOption : View
    {
        public string Text { get; set; }
    }

    public class SegmentedControl : View
    {
        int selectedSegment;

        public IList<SegmentedControlOption> Children { get; set; } = new List<SegmentedControlOption>();
        public Color TintColor { get; set; }

        public int SelectedSegment
        {
            get { return selectedSegment; }
            set
            {
                if (selectedSegment == value)
                    return;

                selectedSegment = value;
                ValueChanged?.Invoke(this, new ValueChangedEventArgs { NewValue = value });
            }
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;
    }
}
