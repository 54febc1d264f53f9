// Stand-in for the Unity engine's JsonUtility, handing the work to System.Text.Json over public fields only.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static JsonSerializerOptions plain, pretty;

        // Public fields (not [NonSerialized], not engine objects), no properties; absent keys keep the field initialisers.
        internal static JsonSerializerOptions Options(bool indented)
        {
            JsonSerializerOptions o = indented ? pretty : plain;
            if (o != null) return o;
            DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                // Private fields marked [SerializeField] are dropped here, unlike Unity's
                // JsonUtility, which writes them; fields holding engine objects are dropped too,
                // where Unity stores their instance ID.
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                    if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsNotSerialized || typeof(Object).IsAssignableFrom(f.FieldType))
                        info.Properties.RemoveAt(i);
            });
            o = new JsonSerializerOptions
            {
                IncludeFields = true, WriteIndented = indented, TypeInfoResolver = resolver,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            };
            return indented ? pretty = o : plain = o;
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        static object FromJson(string json, Type type)
            => string.IsNullOrWhiteSpace(json) ? (type.IsValueType ? Activator.CreateInstance(type) : null) : JsonSerializer.Deserialize(json, type, Options(false));
    }
}
