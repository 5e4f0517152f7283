/*
 * Builds the error page from its XAML and sets its title from the app's resources.
 */
using PriviLia.Views.Templates;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ErrorPage : CoopCustomPage
    {
        public ErrorPage()
        {
            InitializeComponent();
            Title = AppResources.ERROR_TITLE;
        }
    }
}
