using System.Threading.Tasks;

namespace PriviLia.Services
{
    /// <summary>
    /// Services that Manages PasswordAuth
    /// </summary>
    public interface IPasswordAuth
    {
        //Perform Authentication
        Task<bool> Authneticate();
        //Check if any of the authenticationmethods exists on the device
        bool GetAviability();
    }
}
