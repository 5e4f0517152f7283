/*
 * Builds the notifications page from its XAML and titles it from the app's resources.
 */
using PriviLia.Views.Templates;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GeneralNotificationsPage : CoopCustomPage
    {
        public GeneralNotificationsPage()
        {
            InitializeComponent();
            Title = AppResources.NOTIFICATIONS_TITLE;
        }
    }
}
