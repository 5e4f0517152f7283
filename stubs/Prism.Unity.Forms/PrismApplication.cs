// Stand-in for Prism.Unity.Forms' Prism.Unity.PrismApplication (Prism is not served): the
// application base on the Unity container. It registers the types, starts the app through
// OnInitialized, creates the views registered for navigation, gives each its view model and keeps
// IActiveAware.IsActive true on the view model of the page on top only.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Unity;
using Unity.Resolution;
using Xamarin.Forms;

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        readonly IUnityContainer _container = new UnityContainer();
        readonly Dictionary<string, Type> _views = new Dictionary<string, Type>();
        Page _activePage;
        internal int Navigating;

        protected INavigationService NavigationService { get; set; }

        protected PrismApplication(IPlatformInitializer initializer = null)
        {
            // Only the dialog service is registered here. Prism also puts its own services, such
            // as the navigation service and the event aggregator, in the container.
            _container.RegisterInstance<IPageDialogService>(new PageDialogService());
            ViewModelLocator.ViewModelFactory = (viewModelType, page) =>
                _container.Resolve(viewModelType, new DependencyOverride<INavigationService>(new PageNavigationService(this, page)));
            NavigationService = new PageNavigationService(this, null);
            ModalPushed += (s, e) => UpdateActive();
            ModalPopped += (s, e) => UpdateActive();
            PropertyChanged += (s, e) => { if (e.PropertyName == nameof(MainPage)) UpdateActive(); };

            var registry = new ContainerRegistry(_container, _views);
            initializer?.RegisterTypes(registry);
            RegisterTypes(registry);
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();

        internal Page CreatePage(string name)
        {
            if (!_views.TryGetValue(name, out var viewType))
                throw new InvalidOperationException($"No page is registered for navigation as '{name}'.");
            // The page is made with its parameterless constructor, unlike Prism, which resolves
            // pages through the container so they can take injected arguments.
            var page = (Page)Activator.CreateInstance(viewType);
            if (page.BindingContext == null && ViewModelLocator.GetAutowireViewModel(page) == null)
                ViewModelLocator.SetAutowireViewModel(page, true);
            if (page is NavigationPage navigationPage)
            {
                navigationPage.Pushed += (s, e) => UpdateActive();
                navigationPage.Popped += (s, e) => UpdateActive();
                navigationPage.PoppedToRoot += (s, e) => UpdateActive();
            }
            return page;
        }

        /// <summary>The page the user sees: the top modal page, else the main page, inside navigation pages.</summary>
        internal Page TopPage()
        {
            var modalStack = MainPage?.Navigation.ModalStack;
            var top = modalStack != null && modalStack.Count > 0 ? modalStack.Last() : MainPage;
            while (top is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                top = navigationPage.CurrentPage;
            return top;
        }

        /// <summary>The main page, the modal pages and the pages on their navigation stacks.</summary>
        internal List<Page> AllPages()
        {
            var pages = new List<Page>();
            if (MainPage == null) return pages;
            foreach (var page in new[] { MainPage }.Concat(MainPage.Navigation.ModalStack))
            {
                pages.Add(page);
                if (page is NavigationPage navigationPage) pages.AddRange(navigationPage.Navigation.NavigationStack);
            }
            return pages;
        }

        /// <summary>IsActive false on the page no longer on top, then true on the page now on top.</summary>
        internal void UpdateActive()
        {
            if (Navigating > 0) return;
            var top = TopPage();
            if (top == _activePage) return;
            var previous = _activePage;
            _activePage = top;
            if (previous != null) SetActive(previous, false);
            if (top != null) SetActive(top, true);
        }

        static void SetActive(Page page, bool active)
        {
            if (page.BindingContext is IActiveAware viewModel) viewModel.IsActive = active;
            if (page is IActiveAware view && !ReferenceEquals(view, page.BindingContext)) view.IsActive = active;
        }

        class ContainerRegistry : IContainerRegistry
        {
            readonly IUnityContainer _container;
            readonly Dictionary<string, Type> _views;

            public ContainerRegistry(IUnityContainer container, Dictionary<string, Type> views)
            {
                _container = container;
                _views = views;
            }

            public void RegisterInstance<TInterface>(TInterface instance) => _container.RegisterInstance(instance);

            public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom => _container.RegisterSingleton<TFrom, TTo>();

            public void Register<TFrom, TTo>() where TTo : TFrom => _container.RegisterType<TFrom, TTo>();

            /// <summary>
            /// The key is always the class name here, so a second view with the same name replaces
            /// the first. Prism's RegisterForNavigation also accepts an optional name and view
            /// model type.
            /// </summary>
            public void RegisterForNavigation<TView>() where TView : Page => _views[typeof(TView).Name] = typeof(TView);
        }
    }
}
