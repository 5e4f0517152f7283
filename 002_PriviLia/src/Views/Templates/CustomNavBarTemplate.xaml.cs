/*
 * Code-behind for a compiled XAML control template; the constructor only loads its XAML-defined
 * tree.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomNavBarTemplate : ControlTemplate
    {
        public CustomNavBarTemplate()
        {
            InitializeComponent();
        }
    }
}
