/*
 * Gives beans a deep copy: the instance is serialized with System.Text.Json under its runtime
 * type, with fields included, and then read back into a new object.
 */
using System;
using System.Text.Json;

namespace PriteDor.Extension.Bean
{
    [Serializable]
    public class BaseBean
    {
        // 深拷贝方法
        public T DeepCopy<T>() where T : BaseBean
        {
            // 使用 JsonSerializerOptions 保留完整信息
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                IncludeFields = true
            };
            
            var serialized = JsonSerializer.Serialize(this, GetType(), options);
            // If the runtime type is not T, the cast throws InvalidCastException.
            return (T)JsonSerializer.Deserialize(serialized, GetType(), options);
        }
    }
}
