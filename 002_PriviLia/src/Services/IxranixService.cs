/*
 * Passes licence registration to the FastAuthSDK singleton while counting the registrations still
 * running, so callers can ask whether one is under way.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Models;

namespace PriviLia.Services
{
    /// <summary>
    /// Registers this device's licences with a server through the SDK.
    /// </summary>
    public class IxranixService : IIxranixService
    {
        private int RegistrationsInProgress;

        public bool IsRegistrationInProgress => RegistrationsInProgress > 0;

        public async Task<IList<License>> RegisterAsync(string serverUrl, string username, string password, Func<string, Task<string>> getFCMTokenAsync)
        {
            // Interlocked keeps the count exact across concurrent calls, and the finally below
            // lowers it again even when the SDK call throws.
            Interlocked.Increment(ref RegistrationsInProgress);
            try
            {
                return await CrossFastAuthSDK.Current.RegisterAsync(serverUrl, username, password, getFCMTokenAsync);
            }
            finally
            {
                Interlocked.Decrement(ref RegistrationsInProgress);
            }
        }
    }
}
