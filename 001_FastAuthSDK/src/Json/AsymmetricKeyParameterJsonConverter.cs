/*
 * Json.NET converter that stores any BouncyCastle AsymmetricKeyParameter, subclasses included, as
 * a single PEM string. WriteJson renders the key with PemWriter, and ReadJson parses it back with
 * PemReader.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;

namespace FastAuthSDK.Json
{
    public class AsymmetricKeyParameterJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(AsymmetricKeyParameter).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // The current token's value is read as PEM text; a key pair read from a private-key
            // PEM collapses to its private half.
            var pemObject = new PemReader(new StringReader(reader.Value.ToString())).ReadObject();
            if (pemObject is AsymmetricCipherKeyPair pair)
            {
                return pair.Private;
            }
            else
            {
                return pemObject;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            StringWriter textWriter = new StringWriter();
            PemWriter pemWriter = new PemWriter(textWriter);

            pemWriter.WriteObject(value);
            // Flushing before ToString makes sure the full PEM text has reached the StringWriter.
            pemWriter.Writer.Flush();

            writer.WriteValue(textWriter.ToString());
        }
    }
}
