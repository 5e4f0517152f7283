/*
 * Builds the FAQ detail page from XAML, titled with the same resource as the FAQ list.
 */
using PriviLia.Views.Templates;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FAQDetailPage : CoopCustomPage
    {
        public FAQDetailPage()
        {
            InitializeComponent();
            Title = AppResources.FAQ_TITLE;
        }
    }
}
