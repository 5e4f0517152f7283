/*
 * Parses a registration link into a server URI, a session and a code. In dynamic-link mode, From
 * unwraps a trampoline URL if one is present and takes the server from the link's scheme and host.
 * Otherwise it reads the server from a url query parameter. In both modes the path must then begin
 * with the registration path followed by a slash and must carry a query. Every failure is rethrown
 * as InvalidLinkException, and both IsValidRegistrationLink overloads turn that exception into
 * false.
 */
using System;
using FastAuthSDK.Exceptions;
using System.Web;

namespace FastAuthSDK.Models
{
    public class RegistrationLink
    {
        public Uri Server { get; set; }
        public string Session { get; set; }
        public string Code { get; set; }


        public static RegistrationLink From(Uri link, bool? useFirebaseDynlinks = null, string registrationPath = null)
        {
            // Null arguments fall back to SDKConfiguration defaults, and so does an empty
            // registrationPath.
            useFirebaseDynlinks = useFirebaseDynlinks ?? SDKConfiguration.USE_FIREBASE_DYN_LINKS;
            registrationPath = string.IsNullOrEmpty(registrationPath) ? SDKConfiguration.REGISTRATION_LINK_PATH : registrationPath;

            var expectedFormat = $"<url>/{registrationPath}?session=<session_code&code=<registration_code>";

            //automatically fixes http://something.org/
            try
            {
                var path = link.PathAndQuery.Trim('/');
                string server = null;

                if (useFirebaseDynlinks.Value)
                {
                    // workaround to Firebase Dynamic Links trampoline
                    //   https://<dyn_link>.page.link/?link=https%3A%2F%2F<base>/%2Fregistration%3Ftoken%3D%3Fcode%3D&apn=<app bundle>
                    if (path.StartsWith("?link"))
                    {
                        // The real link is the decoded link parameter of the trampoline URL, and
                        // its path replaces the outer one.
                        link = new Uri(HttpUtility.ParseQueryString(path)["link"]);
                        path = link.PathAndQuery.Trim('/');
                    }
                    server = link.Scheme + "://" + link.Host;
                }
                else
                {
                    // Without a url parameter, server stays null and the result's Server is null.
                    server = HttpUtility.ParseQueryString(link.Query)["url"];
                    path = link.PathAndQuery.Trim('/');
                }

                if (path.StartsWith($"{registrationPath}/", StringComparison.CurrentCulture) &&
                    path.Contains("?"))
                {
                    // Query parsing starts at the first '?', so session and code are found among
                    // other parameters; a missing one yields null.
                    var queryString = HttpUtility.ParseQueryString(path.Substring(path.IndexOf('?')));

                    return new RegistrationLink(string.IsNullOrEmpty(server) ? null : new Uri(server), queryString["session"], queryString["code"]);
                }

                throw new ArgumentException($"Path should starts with {registrationPath}/");
            }
            catch (Exception e)
            {
                throw new InvalidLinkException(
                    $"Invalid Link: {link}\n{e.Message}\nExpected format:{expectedFormat}",
                    e, link);
            }
        }

        /// <summary>
        /// Also returns false when the string is not a valid absolute URI, because new Uri throws
        /// inside the try.
        /// </summary>
        public static bool IsValidRegistrationLink(string link, bool? useFirebaseDynlinks = null, string registrationPath = null)
        {
            try
            {
                From(new Uri(link), useFirebaseDynlinks, registrationPath);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsValidRegistrationLink(Uri link, bool? useFirebaseDynlinks = null, string registrationPath = null)
        {
            try
            {
                From(link, useFirebaseDynlinks, registrationPath);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private RegistrationLink(Uri server, string session, string code)
        {
            Server = server;
            Session = session;
            Code = code;
        }
    }
}
