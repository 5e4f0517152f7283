/*
 * Defines the signing contract for FastAuth pending requests. SignAsync yields a SignResult, and
 * the completion and exception callbacks settle it later. The navigation service is exposed so the
 * implementation can open its signing page.
 */
using FastAuthSDK.Models;
using Prism.Navigation;
using System;
using System.Threading.Tasks;

namespace PriviLia.Services
{
    public enum SignResult
    {
        SignatureAccepted,
        SignatureRejected,
        SignatureException,
        /// <summary>
        /// Used when no signing is started, as SignerService does for an already recorded request.
        /// </summary>
        SignatureIgnored,
        
    }
    public interface ISignerService
    {
        bool SignInProgress { get; }

        Task<SignResult> SignAsync(PendingFastAuth pending);
        void OnSignatureComplete(PendingFastAuth pending, SignResult result);
        void OnSignatureException(PendingFastAuth pending, Exception exception);
        INavigationService NavigationService { get; set; }

        bool IsPending(PendingFastAuth pendingFastAuth);
    }
}
