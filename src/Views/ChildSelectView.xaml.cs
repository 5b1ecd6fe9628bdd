/*
 * Draws one circular selector for each child in the stored profile, all sized from this view's
 * height. The row is rebuilt from scratch whenever the view's size changes. Each circle shows the
 * child's stored photo, or the child's initials when the image name looks like a placeholder. A
 * transparent button covers each circle and raises ChildSelected with that child's position in
 * profile.Child.
 */
using System;
using System.Linq;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;
using ImageCircle.Forms.Plugin.Abstractions;
using DrariRix.Statics;

namespace DrariRix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChildSelectView : StackLayout
    {
        public delegate void ChildSelectedHandler(int selectedIndex);
        /// <summary>
        /// Raised with the index of the tapped child in profile.Child.
        /// </summary>
        public event ChildSelectedHandler ChildSelected;
        Profile profile;
        public ChildSelectView()
        {
            InitializeComponent();
            // Items are built on size change rather than in the constructor because their
            // dimensions come from Height, which is only known after layout.
            SizeChanged += Handle_SizeChanged;
        }

        void Handle_SizeChanged(object sender, EventArgs e)
        {
            // The old items are cleared first; otherwise every resize would add a second set of
            // circles.
            Children.Clear();
            GenerateItems();
        }

        /// <summary>
        /// Generates the items.
        /// </summary>
        private void GenerateItems()
        {
            // The profile is read again on every rebuild, so the row reflects the latest stored
            // children.
            profile = Helpers.Helpers.GetProfile();
            for (int i = 0; i < profile.Child.Count; i++)
            {
                Child child = profile.Child.ElementAt(i);
                // The stream factory runs only when the image is loaded, reading the stored file
                // named "s" plus the child's image name.
                ImageSource source = ImageSource.FromStream(() => { return new System.IO.MemoryStream(DependencyService.Get<IFileManager>(DependencyFetchTarget.GlobalInstance).LoadBytesFromFile("s" + child.Image)); });
                Grid item = new Grid()
                {
                    BackgroundColor = Color.Transparent,

                    Margin = new Thickness(0, 0, 0, 2)
                };
                // Added to the grid after the frame, so it sits on top and takes taps across the
                // whole circle.
                ChildButton btn = new ChildButton()
                {
                    BackgroundColor = Color.Transparent,
                    Text = string.Empty,
                    TextColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Tag = child,
                    SelectedIndex = i,
                    BorderColor = Color.Transparent,
                    BorderWidth = 0,
                    CornerRadius = (int)(Height * 0.5)
                };
                btn.Clicked += Btn_Clicked;
                Frame SelectFrame = new Frame()
                {
                    MinimumWidthRequest = Height,
                    MinimumHeightRequest = Height,
                    WidthRequest = Height,
                    HeightRequest = Height,
                    CornerRadius = (float)(Height * 0.5),
                    BackgroundColor = Palette.CustomGray,
                    HasShadow = true,
                    BorderColor = Color.Transparent,
                    Padding = new Thickness(0, 0, 0, 0)
                };

                // Image names containing "user" or "avatar", in any case (e.g. "Avatar.png"), get
                // initials instead of a photo.
                if (source == null || child.Image.ToLower().Contains("user") || child.Image.ToLower().Contains("avatar"))
                {
                    Label initials = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.White,
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Fill,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center

                    };
                    if (string.IsNullOrEmpty(child.Name) || string.IsNullOrWhiteSpace(child.Name))
                    {
                        initials.Text = "N/A";
                    }
                    else
                    {
                        string name = child?.Name?.TrimStart()?.TrimEnd()?.Trim();
                        string firstName = string.Empty;
                        string secondName = string.Empty;
                        // Splits on single spaces, so "Ann  Lee" gives ["Ann", "", "Lee"]: the
                        // second part is empty and the initials become just "A".
                        string[] splitName = name?.Split(' ');

                        if (splitName?.Length > 0)
                        {
                            firstName = splitName.ElementAt(0);
                        }

                        if (splitName?.Length > 1)
                        {
                            secondName = splitName.ElementAt(1);
                        }

                        // Takes the first letter of the first two words, e.g. "mary ann smith"
                        // gives "MA" and "leo" gives "L".
                        var first = firstName?.Length > 0 ? firstName.Substring(0, 1)?.ToUpper() : string.Empty;
                        var second = secondName?.Length > 0 ? secondName.Substring(0, 1)?.ToUpper() : string.Empty;
                        if (string.IsNullOrEmpty(first) && string.IsNullOrEmpty(second))
                        {
                            initials.Text = "N/A";
                        }
                        else
                        {
                            initials.Text = $"{first}{second}";
                        }
                    }
                    SelectFrame.Content = initials;
                }
                else
                {
                    CircleImage img = new CircleImage()
                    {
                        MinimumWidthRequest = Height,
                        MinimumHeightRequest = Height,
                        HeightRequest = Height,
                        WidthRequest = Height,
                        Aspect = Aspect.AspectFill,
                        Source = source,
                    };
                    // The gray background shows only behind initials; a photo fills the circle.
                    SelectFrame.BackgroundColor = Color.Transparent;
                    SelectFrame.Content = img;
                }

                item.Children.Add(SelectFrame);
                item.Children.Add(btn);
                Children.Add(item);
            }
        }

        /// <summary>
        /// Sends the index the button was built with, which matches the child's position in
        /// profile.Child at the last rebuild.
        /// </summary>
        void Btn_Clicked(object sender, EventArgs e)
        {
            ChildButton btn = sender as ChildButton;
            ChildSelected(btn.SelectedIndex);
        }
    }

    /// <summary>
    /// Button that carries its child and position so the click handler can report the selection
    /// without looking it up.
    /// </summary>
    class ChildButton : Button
    {
        public Child Tag { get; set; }
        public int SelectedIndex { get; set; }
    }
}
