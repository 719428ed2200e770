using System;
using Newtonsoft.Json;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// A command argument that is serialized as its bare value ("ask", not {"Value":"ask"}).
    /// </summary>
    [JsonConverter(typeof(LiteralJObjectConverter))]
    public class LiteralJObject<T>
    {
        public T Value { get; }

        public LiteralJObject(T value)
        {
            Value = value;
        }
    }

    internal class LiteralJObjectConverter : JsonConverter
    {
        /// <summary>
        /// Write-only: ReadJson throws, so this type cannot be read back from JSON.
        /// </summary>
        public override bool CanRead => false;

        /// <summary>
        /// Matches every closed form, for example LiteralJObject&lt;int&gt;.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(LiteralJObject<>);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Reflection reads Value because one converter serves every closed LiteralJObject<T>.
            serializer.Serialize(writer, value.GetType().GetProperty(nameof(LiteralJObject<object>.Value)).GetValue(value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
