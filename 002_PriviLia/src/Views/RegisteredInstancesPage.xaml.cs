/*
 * Code-behind for a license list page: it sets a localized title, passes each context-menu item's
 * License to the bound view model's delete or reset command, and clears the list selection after a
 * tap.
 */
using PriviLia.Models;
using PriviLia.ViewModels;
using System;
using Xamarin.Forms;

namespace PriviLia.Views
{
    public partial class RegisteredInstancesPage : Templates.CoopCustomPage
    {
        public RegisteredInstancesPage()
        {
            InitializeComponent();
            Title = AppResources.REGISTERED_INSTANCES_TITLE;
        }
        
        public void OnDelete(object sender, EventArgs e)
        {
            // The casts need a MenuItem sender with a License parameter and a
            // RegisteredInstancesPageViewModel binding context, or they throw
            // InvalidCastException.
            var mi = ((MenuItem)sender);
            ((RegisteredInstancesPageViewModel)this.BindingContext).TokenSelectedCommand.Execute((License)mi.CommandParameter);
        }

        public void OnReset(object sender, EventArgs e)
        {
            var mi = ((MenuItem)sender);
            ((RegisteredInstancesPageViewModel)this.BindingContext).ResetCommand.Execute((License)mi.CommandParameter);
        }
        
        void OnItemTapped(object sender, ItemTappedEventArgs args)
        {
            ListView lv = sender as ListView;
            // Clearing SelectedItem removes the row highlight after each tap.
            lv.SelectedItem = null;
        }
    }
}
