/*
 * Holds a server address and an access token and compares them by value. Two instances are equal
 * when both the Uri and the token string match. The hash mixes the same two fields, so equal
 * accounts give equal hashes.
 */
using System;
using System.Collections.Generic;

namespace FastAuthSDK.Models
{
    public class Account
    {
        public Uri ServerUrl { get; }
        public string AccessToken { get; }

        public Account(Uri serverUrl, string accessToken)
        {
            ServerUrl = serverUrl;
            AccessToken = accessToken;
        }

        public override bool Equals(object obj)
        {
            return obj is Account account &&
                   EqualityComparer<Uri>.Default.Equals(ServerUrl, account.ServerUrl) &&
                   AccessToken == account.AccessToken;
        }

        public override int GetHashCode()
        {
            var hashCode = -864623141;
            hashCode = hashCode * -1521134295 + EqualityComparer<Uri>.Default.GetHashCode(ServerUrl);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(AccessToken);
            return hashCode;
        }
    }
}
