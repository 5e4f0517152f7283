using PriviLia.Views.Templates;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    /// <summary>
    /// One pending login or signing request: its title and body, and the accept and deny buttons
    /// whose texts the view model picks for the request's purpose.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : CoopCustomPage
    {
        public SignaturePage()
        {
            InitializeComponent();
        }
    }
}
