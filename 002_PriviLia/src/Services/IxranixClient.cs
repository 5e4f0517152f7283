/*
 * Wraps a REST API reached through ServerConnectivityHelper.ProcessConnection, with every endpoint
 * resolved against _host plus the _path prefix. RegistrationAuthentication exchanges a username
 * and password for the access token that the registration, confirmation, licence and pending calls
 * send as a Bearer header; the sign, deny and FCM-token calls send only the given payload.
 * Responses are parsed with Json.NET into flat string maps or JObjects and turned into model
 * objects. Registration and confirmation failures surface as exceptions, while sign, deny and
 * pending failures are reported through the delegate callbacks as an error code and a message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using PriviLia.Exceptions;
using PriviLia.Helpers;
using PriviLia.Models;
using System;
using System.Collections.Generic;
using System.Net;
using Xamarin.Forms;

namespace PriviLia.Services
{
    public class IxranixClient
    {
        /// <summary>
        /// JSON keys read from responses. JSON_REPLY_CODE_FIELD and JSON_ERROR_CODE_FIELD both name
        /// "code": the first is read from a 401 login body, the second from confirmation and
        /// confirmation-error bodies.
        /// </summary>
        private static readonly string JSON_ACCESS_TOKEN_FIELD = "access_token";
        private static readonly string JSON_USERNAME_FIELD = "username";
        private static readonly string JSON_REPLY_MESSAGE_FIELD = "reply-message";
        private static readonly string JSON_REPLY_CODE_FIELD = "code";
        private static readonly string JSON_LICENSE_TYPE_FIELD = "license_type";
        private static readonly string JSON_SERIAL_NUMBER_FIELD = "serial_number";
        private static readonly string JSON_PUBLIC_KEY_FIELD = "public_key";
        private static readonly string JSON_FCM_SENDER_ID_FIELD = "fcm_sender_id";
        private static readonly string JSON_CHALLENGE_FIELD = "challenge";
        private static readonly string JSON_INSTANCE_LABEL_FIELD = "instance_label";
        private static readonly string JSON_KEY_FIELD = "key";
        private static readonly string JSON_ISSUER_FIELD = "issuer";
        private static readonly string JSON_ERROR_CODE_FIELD = "code";
        private static readonly string JSON_TYPE_FIELD = "type";
        private static readonly string JSON_CONFIRMED_FIELD = "confirmed";

        /// <summary>
        /// Keys of the error body returned by the sign and deny endpoints, and of each entry
        /// returned by the pending endpoints.
        /// </summary>
        private const string JSON_FIELD_SIGN_ERROR_CODE_FIELD = "error-code";
        private const string JSON_FIELD_SIGN_ERROR_MSG_FIELD = "error-message";
        private const string JSON_FIELD_AUTH_PURPOSE_FIELD = "purpose";
        private const string JSON_FIELD_AUTH_TIMESTAMP_FIELD = "utc-timestamp";
        private const string JSON_FIELD_AUTH_CHALLENGE_FIELD = "challenge";
        private const string JSON_FIELD_AUTH_EXPIRATION_TIMESTAMP_FIELD = "utc-expiration-timestamp";
        private const string JSON_FIELD_AUTH_NOTIFICATION_TITLE_FIELD = "notification-title";
        private const string JSON_FIELD_AUTH_NOTIFICATION_BODY_FIELD = "notification-body";

        /// <summary>
        /// Five callback types of the same (errorCode, errorMessage) shape, one per operation. A
        /// method group converts to any of them, but an instance of one type is not assignable to
        /// another.
        /// </summary>
        public delegate void OnDenyFail(string errorCode, string errorMessage);
        public delegate void OnDenyTransactionFail(string errorCode, string errorMessage);
        public delegate void OnPendingFail(string errorCode, string errorMessage);
        public delegate void OnSignFail(string errorCode, string errorMessage);
        public delegate void OnSignSignatureFail(string errorCode, string errorMessage);

        private ServerConnectivityHelper _serverConnectivityHelper;

        private string _host;
        private string _path;
        /// <summary>
        /// Only stores the helper and the two URL parts; a malformed _host is not detected here and
        /// fails only when a request builds its Uri.
        /// </summary>
        public IxranixClient(ServerConnectivityHelper serverConnectivityHelper, string host, string path)
        {
            _serverConnectivityHelper = serverConnectivityHelper;
            _host = host;
            _path = path;
        }

        public AuthenticationResult RegistrationAuthentication(string username, string password)
        {
            // The relative part is resolved against _host by standard URI rules. A _path starting
            // with "/" replaces any path already in _host, and without that slash the last segment
            // of _host's path is dropped unless _host ends in "/".
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path,"/registration/authenticate/"));
            IDictionary<string, string> data = new Dictionary<string, string>()
            {
                {"username", username},
                {"password", password}
            };

            IRestResponse restResponse;
            // The device tag comes from the Xamarin.Forms runtime platform; any platform other
            // than Android, iOS and UWP is sent as "Unknown".
            if (Device.RuntimePlatform.Equals(Device.Android))
                data.Add("device", "ANDROID");
            else if (Device.RuntimePlatform.Equals(Device.iOS))
                data.Add("device", "iOS");
            else if (Device.RuntimePlatform.Equals(Device.UWP))
                data.Add("device", "Windows");
            else
                data.Add("device", "Unknown");

            restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, JObject.FromObject(data));

            try
            {
                // Only a content type exactly equal to "application/json" is parsed. Any other,
                // including one with a charset parameter appended, is reported as a connection
                // failure whatever the status.
                if (restResponse.ContentType == "application/json")
                {
                    JObject responseData = JsonConvert.DeserializeObject<JObject>(restResponse.Content);
                    // A 200 without an access_token falls through to the final else and is
                    // reported as a connection failure, not as bad credentials.
                    if (restResponse.StatusCode == HttpStatusCode.OK
                        && responseData[JSON_ACCESS_TOKEN_FIELD] != null)
                    {
                        return new AuthenticationResult(responseData[JSON_ACCESS_TOKEN_FIELD].ToObject<string>(),
                            responseData[JSON_USERNAME_FIELD].ToObject<string>());

                    }
                    else if (restResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // On a 401 the body's "code" picks the message: ACCESS_CHALLENGE gives
                        // "Challenge required", and ACCESS_DENIED gives "Invalid credentials". Any
                        // other code uses the body's "reply-message" when it is present and
                        // "Invalid credentials" when it is not.
                        if (responseData != null && responseData[JSON_REPLY_CODE_FIELD] != null && responseData[JSON_REPLY_CODE_FIELD].ToString().Equals("ACCESS_CHALLENGE"))
                        {
                            throw new Exception("Challenge required");
                        }
                        else if (responseData != null && responseData[JSON_REPLY_CODE_FIELD] != null && responseData[JSON_REPLY_CODE_FIELD].ToString().Equals("ACCESS_DENIED"))
                        {
                            throw new Exception("Invalid credentials");
                        }
                        else if (responseData != null && responseData[JSON_REPLY_MESSAGE_FIELD] != null)
                        {
                            throw new Exception(responseData[JSON_REPLY_MESSAGE_FIELD].ToObject<string>());
                        }
                        throw new Exception("Invalid credentials");
                    }
                    else
                        throw new UnableToConnectException(AppResources.ERROR_SERVER_CONNECTION_FAILURE);
                }
                else
                    throw new UnableToConnectException(AppResources.ERROR_SERVER_CONNECTION_FAILURE);
            }
            catch (JsonException)
            {
                throw new UnableToConnectException(AppResources.ERROR_SERVER_CONNECTION_FAILURE);
            }
        }

        public RegistrationData GetRegistrationData(string accessToken, string serialNumber)
        {
            // Fast Auth registration is tried first and TOTP second. A Fast Auth 404
            // (LicenseNotFoundException), or any status other than 200, 403 and 404, moves on to
            // TOTP. A Fast Auth 403 throws, and TOTP is then never tried. A TOTP 403 or 404 also
            // propagates, and only a second null result becomes UnableToConnectException.
            RegistrationData registrationData = null;
            try
            {
                registrationData = GetFastAuthMobileAsyncRegistrationData(accessToken, serialNumber);
            }
            catch (LicenseNotFoundException)
            {
            }

            if (registrationData == null)
            {
                registrationData = GetTOTPRegistrationData(accessToken, serialNumber);
            }

            if (registrationData == null)
                throw new UnableToConnectException(AppResources.ERROR_SERVER_CONNECTION_FAILURE);

            return registrationData;
        }

        public FastAuthRegistrationData GetFastAuthMobileAsyncRegistrationData(string accessToken, string serialNumber)
        {
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path,"/registration/devices/Fast:Auth:Mobile:Asymmetric/"));

            IDictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", string.Format("{0} {1}", "Bearer", accessToken) }
            };

            IDictionary<string, string> data = new Dictionary<string, string>
            {
                { JSON_SERIAL_NUMBER_FIELD, serialNumber }
            };

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, JObject.FromObject(data), headers);

            // The status decides the outcome: 200 builds the data, 403 and 404 throw, and every
            // other status returns null so that GetRegistrationData can try TOTP.
            if (restResponse.StatusCode == HttpStatusCode.OK)
            {
                IDictionary<string, string> registrationData = JsonConvert.DeserializeObject<IDictionary<string, string>>(restResponse.Content);

                // license_type is optional and defaults to "Fast Auth"; the other five keys are
                // read with the indexer and must all be present in the body.
                String licenseType = GetValue(registrationData, JSON_LICENSE_TYPE_FIELD, "Fast Auth");
                return new FastAuthRegistrationData(
                    licenseType, 
                    registrationData[JSON_SERIAL_NUMBER_FIELD], 
                    registrationData[JSON_PUBLIC_KEY_FIELD],
                    registrationData[JSON_FCM_SENDER_ID_FIELD],
                    registrationData[JSON_CHALLENGE_FIELD],
                    registrationData[JSON_INSTANCE_LABEL_FIELD]);
            }
            else if (restResponse.StatusCode == HttpStatusCode.Forbidden)
                throw new Exception(AppResources.ERROR_FORBIDDEN_REGISTER);
            else if (restResponse.StatusCode == HttpStatusCode.NotFound)
                throw new LicenseNotFoundException(AppResources.ERROR_NO_TOKENS);
            else
                return null;

        }

        public TOTPRegistrationData GetTOTPRegistrationData(string accessToken, string serialNumber)
        {
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path ,"/registration/devices/TOTP:Mobile/"));

            IDictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", String.Format("{0} {1}", "Bearer", accessToken) }
            };

            IDictionary<string, string> data = new Dictionary<string, string>
            {
                { JSON_SERIAL_NUMBER_FIELD, serialNumber},
            };

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, JObject.FromObject(data), headers);

            if (restResponse.StatusCode == HttpStatusCode.OK)
            {
                IDictionary<string, string> registrationData = JsonConvert.DeserializeObject<IDictionary<string, string>>(restResponse.Content);

                // Unlike the Fast Auth case, every field here goes through GetValue, so a missing
                // serial number or key becomes null rather than an error. The licence type
                // defaults to "TOTP".
                String licenseType = GetValue(registrationData, JSON_LICENSE_TYPE_FIELD, "TOTP");
                String serialNumber2 = GetValue(registrationData, JSON_SERIAL_NUMBER_FIELD);
                String key = GetValue(registrationData, JSON_KEY_FIELD);
                // A missing issuer becomes an empty string, and each "+" becomes a space, so
                // "My+Bank" is stored as "My Bank".
                var issuer = GetValue(registrationData, JSON_ISSUER_FIELD, "").Replace("+", " ");

                return new TOTPRegistrationData(licenseType, serialNumber2, key, issuer);
            }
            else if (restResponse.StatusCode == HttpStatusCode.Forbidden)
                throw new Exception(AppResources.ERROR_FORBIDDEN_REGISTER);
            else if (restResponse.StatusCode == HttpStatusCode.NotFound)
                throw new LicenseNotFoundException(AppResources.ERROR_NO_TOKENS);
            else
                return null;
        }

        public void UpdateFCMToken(JObject payload)
        {
            // Sent without an Authorization header; any non-200 throws with the HTTP status
            // description as its message.
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path ,"/update_fcm_token/"));
            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, payload);

            if (restResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(restResponse.StatusDescription);
            }
        }

        public FastAuthRegistrationConfirmation ConfirmFastAuthRegistration(string accessToken, String serialNumber, String publicKey, String tsPublicKey, String csr, String registrationID, String challenge, String signature)
        {
            // The serial number goes into the path as well as into the body.
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}{2}{3}", _path ,"/registration/devices/Fast:Auth:Mobile:Asymmetric/", serialNumber, "/confirmation/"));
           
            IDictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", String.Format("{0} {1}", "Bearer", accessToken) }
            };

            IDictionary<string, string> data = new Dictionary<string, string>
            {
                { "serial_number", serialNumber},
                { "public_key", publicKey},
                { "csr", csr},
                { "ts_public_key", tsPublicKey},
                { "fcm_token", registrationID},
                { JSON_FIELD_AUTH_CHALLENGE_FIELD, challenge},
                { "signature", signature},
            };

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, JObject.FromObject(data), headers);

            // Any non-200 is reported as a connection failure whatever the body says, and a 200
            // body must carry both "code" and "access_token".
            if (restResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new UnableToConnectException(AppResources.ERROR_SERVER_CONNECTION_FAILURE);
            }

            JObject registrationConfirmationResponse = JsonConvert.DeserializeObject<JObject>(restResponse.Content);
            return new FastAuthRegistrationConfirmation((registrationConfirmationResponse[JSON_ERROR_CODE_FIELD]).ToString(), (registrationConfirmationResponse[JSON_ACCESS_TOKEN_FIELD]).ToString());
        }

        public RegistrationConfirmation ConfirmTOTPRegistration(string accessToken, String serialNumber, String code)
        {
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}{2}{3}", _path ,"/registration/devices/TOTP:Mobile/", serialNumber, "/confirmation/"));

            IDictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", String.Format("{0} {1}", "Bearer", accessToken) }
            };

            IDictionary<string, string> data = new Dictionary<string, string>
            {
                {"otp_token", code }
            };

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, JObject.FromObject(data), headers);

            // A failed confirmation throws an Exception whose message is the body's "code" when
            // present and the raw body otherwise. That Exception is not a JsonException, so it
            // escapes the catch, which handles only a body that isn't JSON.
            if (restResponse.StatusCode != HttpStatusCode.OK)
            {
                try
                {
                    var restResponseContentJson = JsonConvert.DeserializeObject<JObject>(restResponse.Content);
                    throw new Exception(((restResponseContentJson[JSON_ERROR_CODE_FIELD] != null) ? restResponseContentJson[JSON_ERROR_CODE_FIELD] : restResponse.Content).ToString());
                }
                catch (JsonException)
                {
                    throw new Exception(restResponse.Content);
                }
            }

            JObject registrationConfirmationResponse = JsonConvert.DeserializeObject<JObject>(restResponse.Content);
            return new RegistrationConfirmation((registrationConfirmationResponse[JSON_ERROR_CODE_FIELD]).ToString());
        }

        public void Sign(JObject payload, Action successAction, OnSignFail onSignFail)
        {
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path ,"/sign/"));

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, payload);

            // RestSharp's IsSuccessful means a completed request with a 2xx status; successAction
            // is invoked directly, before Sign returns.
            if (restResponse.IsSuccessful)
            {
                successAction();
            }
            else
            {
                // A status code of 0 is what RestSharp reports when no HTTP response arrived, so
                // the body isn't parsed and the failure carries ERROR_SIGN_FAILED.
                if (restResponse.StatusCode == 0)
                {
                    onSignFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SIGN_FAILED);
                    return;
                }

                try
                {
                    // The error body must be a flat JSON object of strings holding "error-code"
                    // and "error-message". Malformed JSON maps to a connection failure, while a
                    // valid body missing either key throws out of this method instead of reaching
                    // the callback.
                    IDictionary<string, string> signErrorFields = JsonConvert.DeserializeObject<IDictionary<string, string>>(restResponse.Content);
                    onSignFail(signErrorFields[JSON_FIELD_SIGN_ERROR_CODE_FIELD], signErrorFields[JSON_FIELD_SIGN_ERROR_MSG_FIELD]);
                }
                catch (JsonException)
                {
                    onSignFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SERVER_CONNECTION_FAILURE);
                    return;
                }
            }
        }

        public void SignSignature(JObject payload, Action successAction, OnSignSignatureFail onSignatureFail)
        {
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path, "/sign_transaction/"));

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, payload);

            if (restResponse.IsSuccessful)
            {
                successAction();
            }
            else
            {
                // Same handling as Sign, against "/sign_transaction/" and through the
                // OnSignSignatureFail callback.
                if (restResponse.StatusCode == 0)
                {
                    onSignatureFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SIGN_FAILED);
                    return;
                }

                try
                {
                    IDictionary<string, string> signErrorFields = JsonConvert.DeserializeObject<IDictionary<string, string>>(restResponse.Content);
                    onSignatureFail(signErrorFields[JSON_FIELD_SIGN_ERROR_CODE_FIELD], signErrorFields[JSON_FIELD_SIGN_ERROR_MSG_FIELD]);
                }
                catch (JsonException)
                {
                    onSignatureFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SERVER_CONNECTION_FAILURE);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null for any non-200, and for a body that is not a licence list.
        /// </summary>
        public IList<License> GetLicenses(string accessToken)
        {
            IList<License> licenses = new List<License>();

            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path, "/registration/devices/"));

            IDictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", string.Format("{0} {1}", "Bearer", accessToken) }
            };

            try
            {
                IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.GET, uri, null, null, headers);

                if (restResponse.StatusCode == HttpStatusCode.OK)
                {
                    IList<IDictionary<string, string>> licenses_json = JsonConvert.DeserializeObject<IList<IDictionary<string, string>>>(restResponse.Content);

                    foreach (IDictionary<string, string> license_json in licenses_json)
                    {
                        // Each entry needs "type", "serial_number" and "confirmed". Confirmed is
                        // true only for the exact text "true", so "True" or "1" leaves it false.
                        // Any exception other than JsonException, including one raised by
                        // ProcessConnection, propagates to the caller.
                        License license = new License(license_json[JSON_TYPE_FIELD], license_json[JSON_SERIAL_NUMBER_FIELD]);

                        license.Confirmed = license_json[JSON_CONFIRMED_FIELD] == "true";

                        licenses.Add(license);
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (JsonException)
            {
                return null;
            }

            return licenses;
        }

        public IList<FastAuthPending> GetPendings(string accessToken, OnPendingFail onPendingFail)
        {
            IList<FastAuthPending> pendingList = new List<FastAuthPending>();

            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path, "/Fast:Auth/pendings/"));

            IDictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", string.Format("{0} {1}", "Bearer", accessToken) }
            };
            try
            {
                IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.GET, uri, null, null, headers);
                IList<IDictionary<string, string>> pendingsFastAuth = new List<IDictionary<string, string>>();

                // The list endpoint is tried first. Any non-200 falls back to the single-pending
                // endpoint under the asymmetric path, whose body is one object, kept only when
                // that second call returns 200.
                if (restResponse.StatusCode != HttpStatusCode.OK)
                {
                    uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path, "/Fast:Auth:Mobile:Asymmetric/pendingauth/"));

                    restResponse = _serverConnectivityHelper.ProcessConnection(Method.GET, uri, null, null, headers);

                    // The fallback body is parsed before its status is checked, so a non-JSON
                    // error body raises JsonException and reaches onPendingFail with code "500"
                    // instead of yielding an empty list.
                    IDictionary<string, string> pendingFastAuth = JsonConvert.DeserializeObject<IDictionary<string, string>>(restResponse.Content);

                    if (restResponse.StatusCode == HttpStatusCode.OK)
                    {
                        pendingsFastAuth.Add(pendingFastAuth);
                    }
                }
                else
                {
                    pendingsFastAuth = JsonConvert.DeserializeObject<IList<IDictionary<string, string>>>(restResponse.Content);
                }

                foreach (IDictionary<string, string> pendingFastAuth in pendingsFastAuth)
                {
                    // Both the type and the method are derived from the same "purpose" value,
                    // which defaults to "AUTHENTICATION" when the key is absent. The title, body,
                    // challenge and both timestamps are read with the indexer and must be present.
                    AuthType authenticationType = AuthenticationRequest.GetAuthenticationTypeFromString(GetValue(pendingFastAuth, JSON_FIELD_AUTH_PURPOSE_FIELD, "AUTHENTICATION"));
                    AuthMethod authMethod = AuthenticationRequest.GetAuthMethodFromString(GetValue(pendingFastAuth, JSON_FIELD_AUTH_PURPOSE_FIELD, "AUTHENTICATION"));
                    AuthenticationRequest request = new AuthenticationRequest(
                        pendingFastAuth[JSON_FIELD_AUTH_NOTIFICATION_TITLE_FIELD],
                        pendingFastAuth[JSON_FIELD_AUTH_NOTIFICATION_BODY_FIELD],
                        authenticationType,
                        pendingFastAuth[JSON_FIELD_AUTH_CHALLENGE_FIELD],
                        authMethod, null);

                    pendingList.Add(new FastAuthPending(
                        pendingFastAuth[JSON_FIELD_AUTH_TIMESTAMP_FIELD],
                        pendingFastAuth[JSON_FIELD_AUTH_EXPIRATION_TIMESTAMP_FIELD],
                        request));
                }
            }
            catch (JsonException e)
            {
                onPendingFail("500", e.Message);
            }
            catch (Exception e)
            {
                onPendingFail("Connection error", e.Message);
            }
            

            return pendingList;
        }

        public void Denied(JObject payload, Action successAction, OnDenyFail onDeniedFail)
        {
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path ,"/denied/"));

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, payload);

            if (restResponse.IsSuccessful)
                successAction();
            else
            {
                // Unlike Sign, a missing response is reported with ERROR_SERVER_CONNECTION_FAILURE
                // as the message.
                if (restResponse.StatusCode == 0)
                {
                    onDeniedFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SERVER_CONNECTION_FAILURE);
                    return;
                }

                try
                {
                    IDictionary<string, string> signErrorFields = JsonConvert.DeserializeObject<IDictionary<string, string>>(restResponse.Content);
                    onDeniedFail(signErrorFields[JSON_FIELD_SIGN_ERROR_CODE_FIELD], signErrorFields[JSON_FIELD_SIGN_ERROR_MSG_FIELD]);
                }
                catch (JsonException)
                {
                    onDeniedFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SERVER_CONNECTION_FAILURE);
                    return;
                }
            }

            return;
        }

        public void DeniedSignature(JObject payload, Action successAction, OnDenyTransactionFail onDenyTransactionFail)
        {
            // Same handling as Denied, posted to "/deny_transaction/" and reported through
            // OnDenyTransactionFail.
            Uri uri = new Uri(new Uri(_host), String.Format("{0}{1}", _path, "/deny_transaction/"));

            IRestResponse restResponse = _serverConnectivityHelper.ProcessConnection(Method.POST, uri, null, payload);

            if (restResponse.IsSuccessful)
                successAction();
            else
            {
                if (restResponse.StatusCode == 0)
                {
                    onDenyTransactionFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SERVER_CONNECTION_FAILURE);
                    return;
                }

                try
                {
                    IDictionary<string, string> signErrorFields = JsonConvert.DeserializeObject<IDictionary<string, string>>(restResponse.Content);
                    onDenyTransactionFail(signErrorFields[JSON_FIELD_SIGN_ERROR_CODE_FIELD], signErrorFields[JSON_FIELD_SIGN_ERROR_MSG_FIELD]);
                }
                catch (JsonException)
                {
                    onDenyTransactionFail("ERROR_SERVER_CONNECTION_FAILURE", AppResources.ERROR_SERVER_CONNECTION_FAILURE);
                    return;
                }
            }

            return;
        }

        /// <summary>
        /// Returns _default only when the key is absent; a key that is present with a null value
        /// returns null, not the default.
        /// </summary>
        private string GetValue(IDictionary<string, string> dictionary, string key, String _default = null)
        {
            if (dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            return _default;
        }
    }
}
