/*
 * Adds a bindable selected-background colour to a list cell, defaulting to Color.Default. Reads
 * and writes go through the bindable property store.
 */
using Xamarin.Forms;

namespace PriviLia.UIComponents
{
    public class ExtendedViewCell : ViewCell
    {
        public static readonly BindableProperty SelectedBackgroundColorProperty =
            BindableProperty.Create(
                propertyName: nameof(SelectedBackgroundColor),
                returnType: typeof(Color),
                declaringType: typeof(ExtendedViewCell),
                defaultValue: Color.Default);

        public Color SelectedBackgroundColor
        {
            get => (Color)GetValue(SelectedBackgroundColorProperty);
            set
            {
                // Equal values return early; a different value is stored, and then
                // OnPropertyChanged is raised by name as well.
                if (SelectedBackgroundColor == value)
                {
                    return;
                }

                SetValue(SelectedBackgroundColorProperty, value);
                OnPropertyChanged(nameof(SelectedBackgroundColor));
            }
        }
    }
}
