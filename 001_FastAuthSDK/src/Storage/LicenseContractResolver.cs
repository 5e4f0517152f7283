/*
 * Newtonsoft contract resolver that hides computed and display-only license properties from JSON.
 * SecureStorage installs the shared Instance in its serializer settings for both reading and
 * writing.
 */
using System;
using Newtonsoft.Json.Serialization;
using FastAuthSDK.Models;
using Newtonsoft.Json;
using System.Reflection;

namespace FastAuthSDK.Storage
{
    public class LicenseContractResolver : DefaultContractResolver
    {
        public static LicenseContractResolver Instance { get; } = new LicenseContractResolver();

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            // Because && binds tighter than ||, Code is dropped only when declared on TOTPLicense
            // or a subclass. The other listed names, such as Str, Type and Expiration, are dropped
            // on whatever type declares them.
            if (typeof(TOTPLicense).IsAssignableFrom(member.DeclaringType) && member.Name == "Code" ||
                    (member.Name == "FormattedCode" || member.Name == "Expiration" ||
                     member.Name == "Seconds" || member.Name == "Progress" || member.Name == "Str" || 
                     member.Name == "Type" || member.Name == "FriendlyName"))
            {
                property.Ignored = true;
            }
            else if (typeof(FastAuthLicense).IsAssignableFrom(member.DeclaringType) && member.Name == "Type" ||
                    member.Name == "Str")
            {
                property.Ignored = true;
            }

            return property;
        }
    }
}
