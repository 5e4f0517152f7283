/*
 * Parses an incoming deep link into an authentication challenge plus the optional name of the app
 * that sent it. From checks the link path against a configurable prefix, reads the challenge query
 * parameter and hands it to the challenge parser. The two IsValid overloads run From and report
 * whether it threw.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using FastAuthSDK.Exceptions;

namespace FastAuthSDK.Models
{
    public class AuthenticationLink
    {
        public AuthenticationChallenge Challenge { get; set; }
        public string SourceApp { get; set; }

        public static AuthenticationLink From(Uri link, string authenticationPath = null)
        {
            if (string.IsNullOrEmpty(authenticationPath))
            {
                authenticationPath = SDKConfiguration.AUTHENTICATION_LINK_PATH;
            }
            string expectedFormat = string.Format("<schema>/{0}?challenge=<challenge>[&deeplink-source-app=<source_app>]", authenticationPath);
            try
            {
                string pathAndQuery = link.PathAndQuery.Trim('/');
                // Leading and trailing slashes are trimmed first, so a path-and-query of
                // "/authenticate/?challenge=abc" becomes "authenticate/?challenge=abc" and passes.
                // "authenticate?challenge=abc", with no slash after the path, fails the prefix
                // test.
                if (pathAndQuery.StartsWith(string.Format("{0}/", authenticationPath), StringComparison.CurrentCulture) && pathAndQuery.Contains("?"))
                {
                    // The query is cut from the first '?' onward, and ParseQueryString skips that
                    // leading '?'. A missing deeplink-source-app parameter gives a null SourceApp.
                    NameValueCollection query = HttpUtility.ParseQueryString(pathAndQuery.Substring(pathAndQuery.IndexOf('?')));
                    if (!string.IsNullOrEmpty(query["challenge"]))
                    {
                        return new AuthenticationLink(AuthenticationChallenge.FromBase64(query["challenge"]), query["deeplink-source-app"]);
                    }
                    throw new ArgumentException("Parameter 'challenge' is required");
                }
                throw new ArgumentException(string.Format("Path should starts with {0}/", authenticationPath));
            }
            catch (InvalidChallengeException)
            {
                // Challenge parse errors are rethrown with their own type. Every other failure,
                // including the ArgumentExceptions above and a null link, is wrapped in
                // InvalidLinkException with the expected format appended.
                throw;
            }
            catch (Exception exception)
            {
                throw new InvalidLinkException(string.Format("Invalid Link: {0}\n{1}\nExpected format:{2}", link, exception.Message, expectedFormat), exception, link);
            }
        }

        public static bool IsValidAuthenticationLink(string link, string authenticationPath = null)
        {
            try
            {
                // The Uri is built inside the try, so text that is not a valid URI also reports
                // false.
                From(new Uri(link), authenticationPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsValidAuthenticationLink(Uri link, string authenticationPath = null)
        {
            try
            {
                From(link, authenticationPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private AuthenticationLink(AuthenticationChallenge challenge, string sourceApp)
        {
            Challenge = challenge;
            SourceApp = sourceApp;
        }
    }
}
