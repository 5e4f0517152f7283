/*
 * Exception holding one message, available through both Message and the read-only ErrorMessage.
 */
using System;

namespace PriviLia.Exceptions
{
    class UnableToConnectException : Exception
    {
        public string ErrorMessage { get; }        

        public UnableToConnectException(string errorMessage) : base(errorMessage)
        {
            this.ErrorMessage = errorMessage;
        }
    }
}
