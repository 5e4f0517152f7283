/*
 * Reports an unusable link, keeping the offending Uri and the underlying cause.
 */
using System;


namespace FastAuthSDK.Exceptions
{
    public class InvalidLinkException : FastAuthException
    {
        public Uri Link { get; }

        public InvalidLinkException(string message, Exception cause, Uri link) : base(message, cause) { 
            Link = link;
        }
    }
}
