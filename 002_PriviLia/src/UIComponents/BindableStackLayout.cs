/*
 * Keeps a StackLayout's Children in step with an ObservableCollection of views assigned to Items.
 * When Items changes, the property callback detaches the handler from the old collection and
 * attaches a new one to the new collection. It remembers that handler in _itemsChanged so it can
 * be detached later. Added views are appended to Children, and removed views are removed from it.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace PriviLia.UIComponents
{
    class BindableStackLayout : StackLayout
    {
        /// <summary>
        /// The handler currently attached to Items. Detaching needs this same delegate instance,
        /// because removing a newly built lambda would leave the old one attached.
        /// </summary>
        NotifyCollectionChangedEventHandler _itemsChanged;

        /// <summary>
        /// Only changes made after a collection is assigned are mirrored. Views already in it are
        /// not added, and a collection that is later replaced or cleared loses its handler.
        /// </summary>
        public static readonly BindableProperty ItemsProperty = BindableProperty.Create(
            propertyName: "Items",
            returnType: typeof(ObservableCollection<View>),
            declaringType: typeof(BindableStackLayout),
            defaultValue: default(ObservableCollection<View>),
            propertyChanged: (b, o, n) =>
            {
                if (o is ObservableCollection<View> old) old.CollectionChanged -= (b as BindableStackLayout)._itemsChanged;
                // The assignment expression stores the new handler and also yields it for +=, so
                // one delegate is both remembered and subscribed.
                if (n is ObservableCollection<View> items) items.CollectionChanged += (b as BindableStackLayout)._itemsChanged = (coll, arg) =>
                {
                    switch (arg.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Each added view is appended to the end of Children, in the order of
                            // NewItems.
                            foreach (View e in arg.NewItems)
                            {
                                (b as BindableStackLayout).Children.Add(e);
                            }
                            break;

                        case NotifyCollectionChangedAction.Remove:
                            foreach (View i in arg.OldItems)
                            {
                                (b as BindableStackLayout).Children.Remove(i);
                            }

                            break;

                        case NotifyCollectionChangedAction.Replace:
                            break;

                        case NotifyCollectionChangedAction.Move:
                            break;
                    }
                };
            });

        public ObservableCollection<View> Items
        {
            get => (ObservableCollection<View>)GetValue(ItemsProperty);
            set
            {
                // Assigning the collection already held returns early, so neither the property
                // callback nor the change notification runs.
                if (object.Equals(Items, value))
                {
                    return;
                }

                SetValue(ItemsProperty, value);
                OnPropertyChanged(nameof(Items));
            }
        }
    }
}
