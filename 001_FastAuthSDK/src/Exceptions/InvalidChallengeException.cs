/*
 * Reports a challenge that could not be used, keeping the offending challenge string and the
 * underlying cause.
 */
using System;

namespace FastAuthSDK.Exceptions
{
    public class InvalidChallengeException : FastAuthException
    {
        public string Challenge { get; }

        public InvalidChallengeException(string message, Exception cause, String challenge) : base(message, cause)
        {
            Challenge = challenge;
        }
    }
}
