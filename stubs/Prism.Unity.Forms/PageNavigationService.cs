// Stand-in for Prism.Forms' page navigation service and page dialog service (Prism is not served).
// One navigation service is bound to each page that gets a view model; the application's own is
// bound to none and works on the page on top. Navigation runs on the Forms main thread and calls
// the lifecycle in Prism's order: OnNavigatingTo on the new view models before they show,
// OnNavigatedFrom on the one left, Destroy on removed pages, OnNavigatedTo on the ones shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace Prism.Unity
{
    class PageNavigationService : INavigationService
    {
        readonly PrismApplication _app;
        readonly Page _page;

        public PageNavigationService(PrismApplication app, Page page)
        {
            _app = app;
            _page = page;
        }

        public Task NavigateAsync(string name, NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            return Device.InvokeOnMainThreadAsync(() => Navigate(name, parameters ?? new NavigationParameters(), useModalNavigation, animated));
        }

        public Task<bool> GoBackAsync(NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            return Device.InvokeOnMainThreadAsync(() => GoBack(parameters ?? new NavigationParameters(), useModalNavigation, animated));
        }

        async Task Navigate(string name, NavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            var left = _app.TopPage();
            // Each segment is taken as a bare registered name in this stub. Prism parses
            // navigation URIs, so a segment with a query string such as "B?id=1" names no page
            // here and makes CreatePage throw.
            var pages = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(_app.CreatePage).ToList();
            foreach (var page in pages) Call<INavigatingAware>(page, aware => aware.OnNavigatingTo(parameters));

            var removed = new List<Page>();
            _app.Navigating++;
            try
            {
                if (name.StartsWith("/"))
                {
                    removed.AddRange(_app.AllPages());
                    while (_app.MainPage != null && _app.MainPage.Navigation.ModalStack.Count > 0)
                        await _app.MainPage.Navigation.PopModalAsync(false);
                    var root = pages[0];
                    if (root is NavigationPage navigationPage)
                        foreach (var page in pages.Skip(1)) await navigationPage.PushAsync(page, false);
                    _app.MainPage = root;
                    if (!(root is NavigationPage))
                        foreach (var page in pages.Skip(1)) await root.Navigation.PushModalAsync(page, false);
                }
                else
                {
                    foreach (var page in pages)
                    {
                        var navigationPage = NavigationPageOf(_page ?? _app.TopPage());
                        if (useModalNavigation ?? navigationPage == null)
                            await _app.MainPage.Navigation.PushModalAsync(page, animated);
                        else
                            await navigationPage.PushAsync(page, animated);
                    }
                }
            }
            finally
            {
                _app.Navigating--;
            }
            _app.UpdateActive();

            if (left != null) Call<INavigatedAware>(left, aware => aware.OnNavigatedFrom(parameters));
            foreach (var page in removed) Call<IDestructible>(page, destructible => destructible.Destroy());
            foreach (var page in pages) Call<INavigatedAware>(page, aware => aware.OnNavigatedTo(parameters));
        }

        async Task<bool> GoBack(NavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            var modalStack = _app.MainPage.Navigation.ModalStack;
            Page popped;
            if (useModalNavigation ?? modalStack.Count > 0)
            {
                if (modalStack.Count == 0) return false;
                popped = await _app.MainPage.Navigation.PopModalAsync(animated);
            }
            else
            {
                var navigationPage = NavigationPageOf(_page ?? _app.TopPage()) ?? _app.MainPage as NavigationPage;
                if (navigationPage == null || navigationPage.StackDepth <= 1) return false;
                popped = await navigationPage.PopAsync(animated);
            }
            _app.UpdateActive();

            Call<INavigatedAware>(popped, aware => aware.OnNavigatedFrom(parameters));
            var shown = _app.TopPage();
            if (shown != null) Call<INavigatedAware>(shown, aware => aware.OnNavigatedTo(parameters));
            foreach (var page in popped is NavigationPage poppedNavigation ? poppedNavigation.Navigation.NavigationStack.Append(popped) : new[] { popped })
                Call<IDestructible>(page, destructible => destructible.Destroy());
            return true;
        }

        static NavigationPage NavigationPageOf(Page page) => page as NavigationPage ?? page?.Parent as NavigationPage;

        /// <summary>Calls the page's view model, then the page itself, where they implement T.</summary>
        static void Call<T>(Page page, Action<T> action) where T : class
        {
            // The view model is called before the page here. Prism calls the page first and then
            // its view model.
            if (page.BindingContext is T viewModel) action(viewModel);
            if (page is T view && !ReferenceEquals(view, page.BindingContext)) action(view);
        }
    }

    class PageDialogService : IPageDialogService
    {
        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            return Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert(title, message, cancelButton));
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            return Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert(title, message, acceptButton, cancelButton));
        }
    }
}
