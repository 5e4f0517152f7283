using Prism.Navigation;
using System.Threading.Tasks;

namespace PriviLia.Services
{
    /// <summary>
    /// Services that manages the Login session in the app
    /// </summary>
    public interface ILoginService
    {
        //Gets Facad for Navigation service
        INavigationService NavigationService { get; set; }
        //Confirms if application pin is enabled or not
        bool IsCustomPinEnabledAsync();
        //Reports the success or failure of Custom pin Authentication
        void OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult result);
        //Check if user is Logged In in the app
        bool IsLoggedIn { get; } 
        //Check if user is Locked
        bool IsLocked { get; }
        //Property for checking if there is a login in Progress
        bool LoginInProgress { get; }
        //Gets Login method of the application
        LoginMethod CurrentLoginMethod { get; }
        //Gets current login session and provides the login method
        Task<LoginMethod> CurrentLoginAsync();
        //Performs login at application/setup
        Task<LoginMethod> LoginAsync();
        //Performs logout from the app
        void Logout();
        //Property for setting alternative Authentication Title 
        string AlternativeAuthenticationTitle { get; set; }
    }
}
