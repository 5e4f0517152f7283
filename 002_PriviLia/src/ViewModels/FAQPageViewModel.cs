/*
 * Builds the FAQ list at construction time by scanning the resource class through reflection,
 * pairing each question resource with its answer resource. When a question is selected, it opens
 * the detail page with that entry, which the detail page reads from the "info" navigation
 * parameter.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Models;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public class FAQPageViewModel : ChildViewModelBase
    {
        private DelegateCommand<ApplicationInfo> _questionSelectedCommand;
        private ObservableCollection<ApplicationInfo> _applicationFAQ;

        /// <summary>
        /// A question resource named FAQ_QUESTION plus a suffix is paired with the answer named
        /// FAQ_ANSWER plus the same suffix.
        /// </summary>
        internal const string FAQ_QUESTION_PREFIX = "FAQ_QUESTION";
        internal const string FAQ_ANSWER_PREFIX = "FAQ_ANSWER";

        /// <summary>
        /// Created on first read and reused afterwards.
        /// </summary>
        public DelegateCommand<ApplicationInfo> QuestionSelectedCommand => _questionSelectedCommand ?? (_questionSelectedCommand = new DelegateCommand<ApplicationInfo>(QuestionSelected));
        public ObservableCollection<ApplicationInfo> ApplicationFAQ
        {
            get => _applicationFAQ;
            set
            {
                if (Object.Equals(_applicationFAQ, value))
                {
                    return;
                }
                _applicationFAQ = value;

                RaisePropertyChanged(nameof(ApplicationFAQ));
            }
        }

        private async void QuestionSelected(ApplicationInfo info)
        {

            // The key "info" must match the one FAQDetailPageViewModel reads in OnNavigatedTo.
            var navigationParams = new NavigationParameters();
            navigationParams.Add("info", info);
            await _navigationService.NavigateAsync("FAQDetailPage", navigationParams);
        }

        public FAQPageViewModel(INavigationService navigationService, 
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
            ApplicationFAQ = new ObservableCollection<ApplicationInfo>();

            Type resourses = typeof(AppResources);
            // Only non-public static properties of AppResources are searched. The list order
            // follows GetProperties, which does not guarantee any particular order.
            foreach (var faqPropertyInfo in resourses.GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                                       .Where(x => x.Name.StartsWith(FAQ_QUESTION_PREFIX)))
            {
                try
                {
                    // Example: a property named FAQ_QUESTION_3 gives the suffix "_3", so the
                    // answer is looked up as FAQ_ANSWER_3.
                    var postfix = faqPropertyInfo.Name.Substring(FAQ_QUESTION_PREFIX.Length);
                    var question = faqPropertyInfo.GetValue(null).ToString(); 
                    // If no matching answer property exists, GetProperty returns null and the
                    // resulting exception is caught below. That question is then logged and
                    // skipped instead of ending the whole loop.
                    var answer = resourses.GetProperty(string.Format("{0}{1}", FAQ_ANSWER_PREFIX, postfix), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null).ToString();
                    ApplicationFAQ.Add(new ApplicationInfo()
                    {
                        Title = faqPropertyInfo.GetValue(null).ToString(),
                        Info = answer
                    });
                }
                catch(Exception ex)
                {
                    Console.WriteLine("\nMessage ---\n{0}", ex.Message);
                    Console.WriteLine("\nStackTrace ---\n{0}", ex.StackTrace);
                    continue;
                }
            }

        }
    }
}
