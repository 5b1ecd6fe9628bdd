/*
 * Builds the row template for the attendance details: each generated cell is a one-row,
 * four-column grid. The grid holds an icon, a key label and a value label, all bound to the row
 * item, plus a fixed pin image. The bindings use the string paths "Icon", "Key" and "Value", so
 * each row item must expose those properties for them to fill in.
 */
#pragma warning disable 1591

using Xamarin.Forms;
using DrariRix.Extensions;
using DrariRix.Statics;

namespace DrariRix.Pages.Attendance {
    public partial class AttendancePage : global::Xamarin.Forms.ContentPage {

        /// <summary>
        /// The factory lambda runs each time a cell is created, so every row gets its own grid and
        /// views instead of sharing one instance.
        /// </summary>
        private static DataTemplate CreateDetailRowTemplate() {
            return new DataTemplate(() => {
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Column widths are proportional at 1:4:4:1. On a 300-unit-wide row, the icon and
                // pin columns each get 30 units and the key and value columns each get 120.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var icon = new Image {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 20d,
                    HeightRequest = 20d,
                    Aspect = Aspect.AspectFit
                };
                // The path is resolved against the cell's BindingContext, which is the row item,
                // so the icon changes from row to row.
                icon.SetBinding(Image.SourceProperty, "Icon");
                Grid.SetRow(icon, 0);
                Grid.SetColumn(icon, 0);
                grid.Children.Add(icon);

                var keyLabel = new Label {
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = 35d,
                    VerticalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Palette.CustomGray,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                keyLabel.SetBinding(Label.TextProperty, "Key");
                Grid.SetRow(keyLabel, 0);
                Grid.SetColumn(keyLabel, 1);
                grid.Children.Add(keyLabel);

                // The value label uses Medium bold text while the key uses Small, so the value
                // reads as the main content of the row.
                var valueLabel = new Label {
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 35d,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Palette.CustomGray,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    FontAttributes = FontAttributes.Bold
                };
                valueLabel.SetBinding(Label.TextProperty, "Value");
                Grid.SetRow(valueLabel, 0);
                Grid.SetColumn(valueLabel, 2);
                grid.Children.Add(valueLabel);

                var pin = new Image {
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Source = (ImageSource)new ImageExtension { Source = "Assets.pin.png" }.ProvideValue(null),
                    WidthRequest = 25d,
                    HeightRequest = 25d,
                    Aspect = Aspect.AspectFit
                };
                Grid.SetRow(pin, 0);
                Grid.SetColumn(pin, 3);
                grid.Children.Add(pin);

                // Wraps the grid in a ViewCell, the cell type that hosts an arbitrary view.
                return new ViewCell { View = grid };
            });
        }
    }
}
