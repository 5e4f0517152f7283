using System.Threading.Tasks;

namespace PriviLia.Services
{
    /// <summary>
    /// Services that works with Firebase features
    /// </summary>
    public interface IFirebaseServiceId
    { //Get FCM token async
        Task<string> GetTokenAsync(string authEntity, string scope);
        //Clear FCM token
        void DeleteToken(string authEntity, string scope);
    }
}
