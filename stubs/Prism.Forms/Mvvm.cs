// Stand-in for Prism.Core's Prism.Mvvm.BindableBase and Prism.Forms' Prism.Mvvm.ViewModelLocator
// (Prism is not served). Only the members that PriviLia calls are here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            onChanged?.Invoke();
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }
    }

    /// <summary>
    /// AutowireViewModel: a view PriviLia.Views.XPage gets PriviLia.ViewModels.XPageViewModel as
    /// its BindingContext, made by the application's container (set in ViewModelFactory).
    /// </summary>
    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool?), typeof(ViewModelLocator), null,
                propertyChanged: (bindable, oldValue, newValue) =>
                {
                    if (newValue is bool autowire && autowire && bindable is Page page) Autowire(page);
                });

        internal static Func<Type, Page, object> ViewModelFactory;

        public static bool? GetAutowireViewModel(BindableObject bindable) => (bool?)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool? value) => bindable.SetValue(AutowireViewModelProperty, value);

        static void Autowire(Page view)
        {
            var viewType = view.GetType();
            // Only this naming convention is tried here; Prism first checks view model types
            // registered for the view with ViewModelLocationProvider.
            var viewName = viewType.FullName.Replace(".Views.", ".ViewModels.");
            var suffix = viewName.EndsWith("View") ? "Model" : "ViewModel";
            var viewModelType = viewType.Assembly.GetType(viewName + suffix);
            // Without a factory this stub leaves BindingContext unset, while Prism's locator falls
            // back to making the view model with Activator.
            if (viewModelType == null || ViewModelFactory == null) return;
            view.BindingContext = ViewModelFactory(viewModelType, view);
        }
    }
}
