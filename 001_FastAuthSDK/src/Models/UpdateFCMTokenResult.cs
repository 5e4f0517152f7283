/*
 * Outcome of an FCM token update for one license: either a given status, or, through the exception
 * constructor, ERROR together with the exception that caused it.
 */
using System;

namespace FastAuthSDK.Models
{
    public class UpdateFCMTokenResult
    {
        public UpdateFCMTokenStatus Status { get; }
        public FastAuthLicense License { get; }
        public Exception Exception { get; }

        public UpdateFCMTokenResult(FastAuthLicense license, UpdateFCMTokenStatus status)
        {
            this.License = license;
            Status = status;
        }

        public UpdateFCMTokenResult(FastAuthLicense license, Exception exception) : this(license, UpdateFCMTokenStatus.ERROR)
        {
            Exception = exception;
        }
    }
}
