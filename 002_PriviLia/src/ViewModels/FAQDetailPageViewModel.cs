/*
 * Shows one FAQ entry. The question and answer that FAQPageViewModel passes under the "info"
 * navigation key are copied into the bindable Title and Information.
 */
using System;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Models;
using Xamarin.Forms;

using PriviLia.Services;
namespace PriviLia.ViewModels
{
    public class FAQDetailPageViewModel : ChildViewModelBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        private string _title;
        private string _information;

        public string Title
        {
            get => _title;
            set
            {
                // Title and Information use ordinal comparison. A value that differs only in
                // letter case still raises PropertyChanged, while an identical string raises
                // nothing.
                if (string.Equals(_title, value, StringComparison.Ordinal))
                {
                    return;
                }
                _title = value;

                RaisePropertyChanged(nameof(Title));
            }
        }

        public string Information
        {
            get => _information;
            set
            {
                if (string.Equals(_information, value, StringComparison.Ordinal))
                {
                    return;
                }
                _information = value;

                RaisePropertyChanged(nameof(Information));
            }
        }

        public FAQDetailPageViewModel(INavigationService navigationService, 
            IPageDialogService dialogService,
            ICloseApp closeApp,
            IPasswordAuth passwordAuth,
            IFaceAuth faceAuth,
            IFirebaseServiceId firebaseService,
            INotificationHandler notificationHandler,
            IMessage messageService) : base(navigationService, 
                dialogService,                
                closeApp,
                passwordAuth,
                faceAuth,
                firebaseService,
                notificationHandler,
                messageService)
        {

        }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
            
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            // The value under "info" must be an ApplicationInfo or null; any other type makes the
            // cast throw. A null value leaves Title and Information as they were.
            var applicationInfo = (ApplicationInfo)parameters["info"];
            if (applicationInfo != null)
            {
                Title = applicationInfo.Title;
                Information = applicationInfo.Info;
            } 
        }

        public void OnNavigatingTo(NavigationParameters parameters)
        {
            
        }
    }
}
