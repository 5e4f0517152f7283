/*
 * Settings page built on CoopCustomPage; its constructor loads the compiled XAML layout and then
 * sets a localized title.
 */
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Models;
using PriviLia.Views.Templates;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : CoopCustomPage
    {
        public SettingsPage() : base() {
            InitializeComponent();
            // Looked up in AppResources.Culture, so the title text depends on that culture
            // setting.
            Title = AppResources.ResourceManager.GetString("MENU_TITLE", AppResources.Culture);
        }
    }
}
