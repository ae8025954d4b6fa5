/*
 * Builds Newtonsoft.Json serializers and settings objects that share one configuration and differ
 * only in the type binder and the requested TypeNameHandling. Each public factory creates a new
 * binder and passes it to Create or CreateSettings, which apply the same values: references kept
 * with $id/$ref, default values left out, members replaced rather than merged on read, and nesting
 * capped. Every call makes a new binder and resolver, so the returned objects share no instances.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brateria.Enterprise.Common.Json
{
    public static class BrateriaJsonSerializer
    {
        /// <summary>
        /// Nesting limit used by both factories; a reader throws once the JSON is nested deeper
        /// than this.
        /// </summary>
        private const int DefaultMaxDepth = 64;

        public static JsonSerializer CreateCompact(TypeNameHandling typeNameHandling = TypeNameHandling.Auto)
        {
            return Create(typeNameHandling, new CompactTypeBinder());
        }

        public static JsonSerializer CreateLegacy(TypeNameHandling typeNameHandling = TypeNameHandling.Auto)
        {
            return Create(typeNameHandling, new LegacyTypeBinder());
        }

        public static JsonSerializerSettings CreateCompactSettings(TypeNameHandling typeNameHandling = TypeNameHandling.Auto)
        {
            return CreateSettings(typeNameHandling, new CompactTypeBinder());
        }

        public static JsonSerializerSettings CreateLegacySettings(TypeNameHandling typeNameHandling = TypeNameHandling.Auto)
        {
            return CreateSettings(typeNameHandling, new LegacyTypeBinder());
        }

        private static JsonSerializer Create(TypeNameHandling typeNameHandling, ISerializationBinder binder)
        {
            return new JsonSerializer
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new WritablePropertiesOnlyResolver(),
                TypeNameHandling = typeNameHandling,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                SerializationBinder = binder,
                MaxDepth = DefaultMaxDepth,
            };
        }

        /// <summary>
        /// Mirrors Create property by property. A value changed in one must be changed in the
        /// other, or serializers built from these settings will behave differently from those
        /// returned by Create.
        /// </summary>
        private static JsonSerializerSettings CreateSettings(TypeNameHandling typeNameHandling, ISerializationBinder binder)
        {
            return new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new WritablePropertiesOnlyResolver(),
                TypeNameHandling = typeNameHandling,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                SerializationBinder = binder,
                MaxDepth = DefaultMaxDepth,
            };
        }
    }
}
