/*
 * Wraps one line read from the helper. The line is parsed as a JSON object, its "method" string is
 * exposed, and its "payload" field is decoded from base64 of UTF-8 JSON into a JObject.
 * EncodeToBase64String does the reverse for outgoing messages and writes property names in
 * camelCase. A line that fails to parse leaves the wrapper empty and does not throw.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PriteDor.Extension.Fusion
{
    public class FusionJson
    {
        private JObject m_jsonObject;
        private JObject m_decodedPayload;
        private JObject decodedPayload;
        private string m_method;

        public FusionJson(string line)
        {
            try
            {
                // JObject.Parse also throws on valid JSON that is not an object, such as an array.
                // In that case m_jsonObject stays null and method returns null.
                m_jsonObject = JObject.Parse(line);
            }
            catch (JsonReaderException) 
            {
            }
            catch (Exception)
            {
            }
        }

        public string method
        {
            get
            {
                if (m_jsonObject == null)
                    return null;
                return m_jsonObject["method"].ToString();
            }
            private set
            {
                this.m_method = value;
            }
        }

        /// <summary>
        /// A decoded payload is cached only when it is non-null. A missing or undecodable payload
        /// returns null and is computed again on the next call.
        /// </summary>
        public JObject GetDecodePayload()
        {
            if (m_decodedPayload != null)
                return m_decodedPayload;
            try
            {

                if (this.m_jsonObject["payload"] != null)
                {

                    try
                    {
                        var payload = this.m_jsonObject["payload"].ToString();
                        m_decodedPayload = DecodeBase64StringToJson(payload);
                    }
                    catch
                    {
                        m_decodedPayload = this.decodedPayload;
                    }
                    
                }
                else
                {
                    m_decodedPayload = null;
                }
            } 
            catch (FormatException)
            {
                m_decodedPayload = this.decodedPayload;
            }
            return m_decodedPayload;
        }

        /// <summary>
        /// Example: an object with UserId = 1 becomes {"userId":1}, and the UTF-8 bytes of that
        /// text are base64-encoded.
        /// </summary>
        public static string EncodeToBase64String(object obj)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            var jsonString = JsonConvert.SerializeObject(obj, settings);
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(jsonString));
        }

        public JObject DecodeBase64StringToJson(string message)
        {
            try
            {
                var payload = Convert.FromBase64String(message);
                // If the decoded JSON is not an object, the cast throws InvalidCastException, the
                // last catch takes it, and null is returned.
                return (JObject)JToken.Parse(System.Text.Encoding.UTF8.GetString(payload));
            }
            catch (FormatException)
            {
                return null;
            }
            catch (JsonReaderException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
