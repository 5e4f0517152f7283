using System;
using System.Collections.Generic;
using System.Text;
using FastAuthSDK.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FastAuthSDK.Utilities
{
    internal static class ChallengeUtilities
    {
        /**
         * Decodes a challenge: base64 of UTF-8 JSON {"data": [...], "signature": "<base64>"}.
         * Any bad input is thrown as an InvalidChallengeException that keeps the given challenge.
         */
        internal static T Parse<T>(string base64Challenge, Func<IList<string>, byte[], T> create)
        {
            try
            {
                JObject json = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(Convert.FromBase64String(base64Challenge)), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                IList<string> data = json["data"]?.ToObject<List<string>>() ?? throw new ArgumentException("'data' entry is missing");
                string signature = json["signature"]?.ToObject<string>() ?? throw new ArgumentException("'signature' entry is missing");
                return create(data, Convert.FromBase64String(signature));
            }
            catch (Exception exception)
            {
                throw new InvalidChallengeException(string.Format("Invalid challenge: {0}", exception.Message), exception, base64Challenge);
            }
        }
    }
}
