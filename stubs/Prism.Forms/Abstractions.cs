// Stand-in for the Prism interfaces that PriviLia uses (Prism.Core and Prism.Forms are not
// served): IActiveAware, IPlatformInitializer, the navigation interfaces and parameters,
// IPageDialogService and IContainerRegistry. Only the members that PriviLia calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism
{
    public interface IActiveAware
    {
        bool IsActive { get; set; }
        event EventHandler IsActiveChanged;
    }

    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterInstance<TInterface>(TInterface instance);
        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        void Register<TFrom, TTo>() where TTo : TFrom;
        /// <summary>The view is found by its class name (NavigationPage, RegistrationPage, ...).</summary>
        void RegisterForNavigation<TView>() where TView : Page;
    }
}

namespace Prism.Navigation
{
    public interface INavigationService
    {
        /// <summary>
        /// "/A/B" makes a new main page (A, with B on its stack when A is a NavigationPage); "B"
        /// pushes B on the current navigation page, or modally with useModalNavigation.
        /// </summary>
        Task NavigateAsync(string name, NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
        /// <summary>Closes the top modal page if one is open, else the top page of the navigation stack.</summary>
        Task<bool> GoBackAsync(NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
    }

    public interface INavigatingAware
    {
        void OnNavigatingTo(NavigationParameters parameters);
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(NavigationParameters parameters);
        void OnNavigatedTo(NavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware, INavigatingAware
    {
    }

    public interface IDestructible
    {
        void Destroy();
    }

    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        /// <summary>Null for a missing key.</summary>
        public object this[string key]
        {
            get
            {
                foreach (var entry in _entries)
                    if (entry.Key == key) return entry.Value;
                return null;
            }
        }

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => _entries.Exists(e => e.Key == key);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
    }
}
