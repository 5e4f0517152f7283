/*
 * Runs one signature at a time for FastAuth pending requests. SignAsync records a new request,
 * opens SignaturePage through NavigationService and returns a task. OnSignatureComplete or
 * OnSignatureException later settles that task through the shared TaskCompletionSource, and a
 * newer request cancels an older task that is still open.
 */
using Prism.Navigation;
using System;
using System.Threading.Tasks;

namespace PriviLia.Services
{
    public class SignerService : ISignerService
    {
        TaskCompletionSource<SignResult> SignerTcs;
        const int MAX_PENDINGS = 10;
        int PendingsIndex;

        /// <summary>
        /// Ring of recently started requests; once it is full, each new entry overwrites the oldest
        /// one.
        /// </summary>
        private FastAuthSDK.Models.PendingFastAuth[] Pendings = new FastAuthSDK.Models.PendingFastAuth[MAX_PENDINGS];

        public bool SignInProgress => SignerTcs != null && !SignerTcs.Task.IsCompleted;

        public INavigationService NavigationService { get; set; }

        public Task<SignResult> SignAsync(FastAuthSDK.Models.PendingFastAuth pending)
        {
            // IsPending is true only when the request is not yet recorded, so a repeated request
            // returns SignatureIgnored.
            if (IsPending(pending))
            {
                // Example: when PendingsIndex is 12, the request lands in slot 2 and replaces the
                // third request recorded.
                Pendings[PendingsIndex % MAX_PENDINGS] = pending;
                PendingsIndex++;
                if (SignerTcs != null && !SignerTcs.Task.IsCompleted)
                {
                    SignerTcs.SetCanceled();
                    SignerTcs = null;
                }
                SignerTcs = new TaskCompletionSource<SignResult>();
                var navigationParameters = new NavigationParameters
                {
                    { "pendingFastAuth", pending }
                };
                // Navigation is not awaited, so the returned task does not wait for it.
                NavigationService.NavigateAsync("SignaturePage", navigationParameters, true, false);
                return SignerTcs.Task;
            } else
            {
                return Task.FromResult(SignResult.SignatureIgnored);
            }


        }

        public void OnSignatureComplete(FastAuthSDK.Models.PendingFastAuth pending, SignResult result)
        {
            if (SignerTcs != null && !SignerTcs.Task.IsCompleted)
            {
                SignerTcs.TrySetResult(result);
            }
        }

        public void OnSignatureException(FastAuthSDK.Models.PendingFastAuth pending, Exception e)
        {
            if (SignerTcs != null && !SignerTcs.Task.IsCompleted)
            {
                SignerTcs.TrySetResult(SignResult.SignatureException);
            }

            // Removing the failed request from the ring lets a later SignAsync with it proceed,
            // while OnSignatureComplete leaves its entry in place.
            int index = Array.FindIndex(Pendings, s => s != null && s.Equals(pending));
            if (index != -1)
            {
                Pendings[index] = null;
            }
        }

        public bool IsPending(FastAuthSDK.Models.PendingFastAuth pendingFastAuth)
        {
            return Array.Find(Pendings, s => s != null && s.Equals(pendingFastAuth)) == null;
        }
    }
}
