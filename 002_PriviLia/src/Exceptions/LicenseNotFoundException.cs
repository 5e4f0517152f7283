/*
 * Exception holding one message, exposed both as Message and as the read-only ErrorMessage.
 */
using System;

namespace PriviLia.Exceptions
{
    class LicenseNotFoundException : Exception
    {
        public string ErrorMessage { get; }

        public LicenseNotFoundException(string errorMessage) : base(errorMessage)
        {
            this.ErrorMessage = errorMessage;
        }
    }
}
