using PriviLia.Views.Templates;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    /// <summary>
    /// Keys 0-9 send their digit and the delete key sends "DEL" to PINCommand; the prompt is the
    /// view model's Title.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PINCodePage : CoopCustomPage
    {
        public PINCodePage()
        {
            InitializeComponent();
        }
    }
}
