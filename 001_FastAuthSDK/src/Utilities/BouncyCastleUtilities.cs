/*
 * RSA helpers over BouncyCastle: key-pair generation, SHA256withRSA signing and verification, and
 * building a PKCS#10 certificate signing request as PEM text. A CSR is produced by CSR and then
 * ToPEM. CSRInPEMFormatCompatibleWithJson wraps both with a check that the PEM can be put into a
 * JSON object.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using FastAuthSDK.Exceptions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System.Collections.Generic;
using Newtonsoft.Json;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Asn1;

namespace FastAuthSDK.Utilities
{
    public static class BouncyCastleUtilities
    {
        public static Pkcs10CertificationRequest CSR(string serialNumber, AsymmetricCipherKeyPair keyPair)
        {
            Hashtable oids = new Hashtable();
            oids.Add(X509Name.CN, serialNumber);
            X509Name x509Name = new X509Name(new ArrayList(oids.Keys), oids);
            // The subject holds a single common name equal to the serial number. The request is
            // signed with the pair's private key over SHA256withRSA and carries no attributes.
            return new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256withRSA", keyPair.Private), x509Name, keyPair.Public, null, null);
        }

        public static string ToPEM(object obj)
        {
            StringWriter stringWriter = new StringWriter();
            PemWriter pemWriter = new PemWriter(stringWriter);
            pemWriter.WriteObject(obj);
            stringWriter.Close();
            return stringWriter.ToString();
        }

        public static byte[] Sign(AsymmetricKeyParameter privateKey, byte[] data)
        {
            // Sign and Verify both use SHA256withRSA, so a signature from Sign passes Verify only
            // with the matching public key and unchanged data.
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, privateKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }


        public static bool Verify(AsymmetricKeyParameter publicKey, byte[] data, byte[] signature)
        {
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(false, publicKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        public static async Task<AsymmetricCipherKeyPair> GenerateKeyPairAsync()
        {
            return await Task.Run(()=> {
                var keyPairGenerator = new RsaKeyPairGenerator();
                // Generates a fresh 2048-bit RSA pair on a pool thread, because key generation can
                // take long enough to stall the calling thread.
                keyPairGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
                return keyPairGenerator.GenerateKeyPair();
            });
        }

        public static string CSRInPEMFormatCompatibleWithJson(String serialNumber, AsymmetricCipherKeyPair transactionSignatureKeyPair, int maxAttempts = 1)
        {
            IDictionary<string, string> jsonData = new Dictionary<string, string>();
            string pem = null;
            // A maxAttempts of zero or less skips the loop entirely, so the exception below is
            // thrown with a null PEM.
            while (maxAttempts > 0)
            {
                pem = BouncyCastleUtilities.ToPEM(BouncyCastleUtilities.CSR(serialNumber, transactionSignatureKeyPair));
                try
                {
                    jsonData["csr"] = pem;
                    // The serialized output is thrown away: the call only tests that a dictionary
                    // holding the PEM serializes without a JsonException. Each failure uses up one
                    // attempt.
                    JsonConvert.SerializeObject(jsonData);
                    return pem;
                }
                catch (JsonException)
                {
                    maxAttempts--;
                }
            }
            throw new InvalidCSRException("An error has occurred during while generatin the CSR. Please try again later.", pem);
        }
    }
}
