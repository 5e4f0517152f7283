/*
 * Registration returns a list of License objects. The FCM token comes from the caller's async
 * string callback, and IsRegistrationInProgress reports whether a registration is running.
 */
using FastAuthSDK.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriviLia.Services
{
    public interface IIxranixService
    {
        bool IsRegistrationInProgress { get; }
        Task<IList<License>> RegisterAsync(string serverUrl, string username, string password, Func<string, Task<string>> getFCMTokenAsync);
    }
}
