/*
 * Makes Json.NET skip writing any member whose JSON name starts with "t_", by overriding property
 * creation on the default resolver. The shared Instance is meant to be set as the ContractResolver
 * in serializer settings, so the resolver's contract cache is reused across calls.
 */
using System;
using System.Reflection;
using MessagesPCL;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PAClientShared
{
    public class SkipTransientPropertiesContractResolver : DefaultContractResolver
    {
        public static readonly SkipTransientPropertiesContractResolver Instance =
            new SkipTransientPropertiesContractResolver();

        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }
                return m_log;
            }
        }
        private static IPALog m_log = null;

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            // The check uses the final JSON name, so a renamed member is matched by its new name.
            // Only ShouldSerialize is set, so these members are still read when deserializing.
            if (property.PropertyName.StartsWith("t_"))
            {
                property.ShouldSerialize =
                    instance =>
                    {
                        return false;
                    };
            }
            return property;
        }
    }
}
