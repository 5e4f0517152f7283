/*
 * Contract resolver that renames serialized JSON properties through a supplied name map, but only
 * for members declared on T or on a type derived from T; all other types keep their default names.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FastAuthSDK.Json
{
    public class PropertyNameContractResolver<T> : DefaultContractResolver
    {
        private readonly IDictionary<string, string> Mapping;

        public PropertyNameContractResolver(IDictionary<string, string> mapping)
        {
            Mapping = mapping;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);


            // The lookup uses the default property name, so a map entry Foo→foo renames only Foo;
            // a name missing from the map is left unchanged.
            if (typeof(T).IsAssignableFrom(prop.DeclaringType) && Mapping.ContainsKey(prop.PropertyName))
            {
                prop.PropertyName = Mapping[prop.PropertyName];
            }


            return prop;
        }
    }
}
