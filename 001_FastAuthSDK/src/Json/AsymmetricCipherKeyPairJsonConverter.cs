/*
 * Read-only Json.NET converter that rebuilds a BouncyCastle AsymmetricCipherKeyPair from a JSON
 * object whose Public and Private fields hold PEM text. ReadJson loads the object, turns each PEM
 * string into a key through ToAsymmetricKeyParameter, and pairs the two results; writing is not
 * supported.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;

namespace FastAuthSDK.Json
{
    public class AsymmetricCipherKeyPairJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(AsymmetricCipherKeyPair);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
           
            // A JSON null yields a null pair instead of a parse attempt.
            if (reader.TokenType == JsonToken.Null) {
                return null;
            } else {
                var obj = JObject.Load(reader);

                String pemPublic = (String) obj["Public"];
                String pemPrivate = (String) obj["Private"];

                return new AsymmetricCipherKeyPair(ToAsymmetricKeyParameter(pemPublic), ToAsymmetricKeyParameter(pemPrivate));
            }
        }
        
        private AsymmetricKeyParameter ToAsymmetricKeyParameter(String pem) {
            object o = new PemReader(new StringReader(pem)).ReadObject();

            // A PEM block that holds a whole key pair, as a private key PEM can, is reduced to its
            // private half, so the Private field still yields one key parameter.
            if (o is AsymmetricCipherKeyPair pair) {
                return pair.Private;
            } else {
                return (AsymmetricKeyParameter) o;
            }
        }

        /// <summary>
        /// With CanWrite false, Json.NET uses its default serialization and never calls the
        /// throwing WriteJson.
        /// </summary>
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
