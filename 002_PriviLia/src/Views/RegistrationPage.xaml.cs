/*
 * Builds the page from its compiled XAML layout, then sets its title from an app resource string.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviLia.Views.Templates;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationPage : CoopCustomPage
    {
        #region Constructor

        public RegistrationPage()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so this value replaces any title the XAML markup
            // sets.
            Title = AppResources.REGISTER_TITLE;           
        }
        


        #endregion
    

    }
}
