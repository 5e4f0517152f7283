/*
 * Shows the FAQ list and hands each tapped item to the view model's QuestionSelectedCommand.
 */
using PriviLia.Models;
using PriviLia.ViewModels;
using PriviLia.Views.Templates;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FAQPage : CoopCustomPage
    {
        public FAQPage()
        {
            InitializeComponent();
            Title = AppResources.FAQ_TITLE;
        }

        /// <summary>
        /// Clearing the selection removes the row's highlight, and an item that is not an
        /// ApplicationInfo makes the cast throw.
        /// </summary>
        void OnItemTapped(object sender, ItemTappedEventArgs args)
        {
            ((ListView)sender).SelectedItem = null;
            ((FAQPageViewModel)BindingContext).QuestionSelectedCommand.Execute((ApplicationInfo)args.Item);
        }
    }
}
