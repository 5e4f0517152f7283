/*
 * Root SDK exception that keeps its cause in a separate Cause property.
 */
using System;

namespace FastAuthSDK.Exceptions
{
    public class FastAuthException : Exception
    {
        public Exception Cause { get; }

        public FastAuthException(string message) : base(message) {
            if (SDKConfiguration.DEBUG)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// InnerException stays unset here. Unlike the message-only constructor, this one never
        /// prints to the console.
        /// </summary>
        public FastAuthException(string message, Exception cause) : base(message)
        {
            Cause = cause;
        }
    }
}
