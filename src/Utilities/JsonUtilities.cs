/*
 * Thin Newtonsoft.Json wrappers that turn serializer errors into quiet fallbacks: default(T) when
 * deserializing and an empty string when serializing. Callers must treat null or "" as a failed
 * conversion.
 */
namespace PriteDor.Extension.Utilities
{
    class JsonUtilities
    {
        public static T DeserializeObject<T>(string json)
        {
            try
            {
                // Only JsonException is caught here. A null json string makes Newtonsoft throw
                // ArgumentNullException, which propagates to the caller.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return default(T);   // 返回类型的默认值,避免报错
            }
        }

        /// <summary>
        /// 把对象序列化json
        /// </summary>
        /// <param name="value">对象</param>
        /// <param name="isIgnoreNullValue">isIgnoreNullValue</param>
        /// <returns>序列化后的字符串</returns>
        public static string SerializeObject(object value, bool isIgnoreNullValue = false)
        {
            try
            {
                var setting = new Newtonsoft.Json.JsonSerializerSettings();
                if (isIgnoreNullValue)
                {
                    // Ignore omits null-valued members from the output instead of writing them as
                    // "name": null.
                    setting.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(value, setting);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return "";
            }

        }
    }
}
