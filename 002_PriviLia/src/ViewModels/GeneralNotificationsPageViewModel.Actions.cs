/*
 * Accepts or rejects the challenge at the view model's current Index by handing Sign either the
 * SDK's signing call or its denial call, together with that challenge.
 */
using System.Threading.Tasks;
using FastAuthSDK;

namespace PriviLia.ViewModels
{
    public partial class GeneralNotificationsPageViewModel
    {
        /// <summary>
        /// Signs the challenge on screen.
        /// </summary>
        private Task AcceptAsync()
        {
            // With no list, or with Index past its end, nothing is answered: a finished task is
            // returned rather than indexing out of range.
            if (Challenges == null || Index >= Challenges.Count)
            {
                return Task.CompletedTask;
            }
            return Sign((challenge, allowAnyHTTPSCertificate, serverPublicKey) => CrossFastAuthSDK.Current.SignAsync(challenge, allowAnyHTTPSCertificate, serverPublicKey), Challenges[Index]);
        }

        /// <summary>
        /// Rejects the challenge on screen.
        /// </summary>
        private Task RejectAsync()
        {
            if (Challenges == null || Index >= Challenges.Count)
            {
                return Task.CompletedTask;
            }
            return Sign((challenge, allowAnyHTTPSCertificate, serverPublicKey) => CrossFastAuthSDK.Current.DenyAsync(challenge, allowAnyHTTPSCertificate, serverPublicKey), Challenges[Index]);
        }
    }
}
