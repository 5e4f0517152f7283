/*
 * Copies a tapped list entry's code to the clipboard, vibrates for 0.2 seconds as confirmation,
 * then clears the selection so tapping the same entry again raises the event again.
 */
using Prism.Services;
using ZXing.Mobile;
using Plugin.Clipboard;
using Plugin.Vibrate;
using PriviLia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviLia.Services;
using PriviLia.Views.Templates;

namespace PriviLia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RegisteredDevicesPage : CoopCustomPage
	{
		public RegisteredDevicesPage()
		{
			InitializeComponent();
            Title = AppResources.REGISTERED_TOKENS_TITLE;
        }

		void OnItemTapped(object sender, ItemTappedEventArgs args)
		{
			// The list's selected item is read as a license whose Code is copied.
			TOTPLicense cell = (TOTPLicense)((ListView)sender).SelectedItem;
			CrossClipboard.Current.SetText(cell.Code);
			CrossVibrate.Current.Vibration(System.TimeSpan.FromSeconds(0.2));
			((ListView)sender).SelectedItem = null;
		}
    }
}
