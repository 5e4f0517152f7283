/*
 * Sets the page's localized title after loading its XAML, then makes the URL label open its own
 * text as a link when tapped.
 */
using Plugin.Multilingual;
using PriviLia.Views.Templates;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : CoopCustomPage
    {
        public AboutPage()
        {
            // This must run first, because it creates URLLabel, which the tap handler below is
            // attached to.
            InitializeComponent();
            this.Title = AppResources.ABOUT_TITLE;

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                // The label's text must be an absolute URI; the Uri constructor throws on any
                // other text.
                Device.OpenUri(new Uri((s as Label).Text));
            };
            URLLabel.GestureRecognizers.Add(tapGestureRecognizer);
        }
    }
}
