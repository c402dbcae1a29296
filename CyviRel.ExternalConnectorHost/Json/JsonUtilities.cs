/*
 * Converts objects to and from JSON strings with two serializers: Json.NET for the plain and
 * configuration pairs, and DataContractJsonSerializer for the data-contract pair. ToJSON
 * camel-cases names and drops null properties, while ToConfigurationJSON keeps declared names and
 * writes nulls. The data-contract pair passes text through a UTF-8 memory buffer, so output from
 * ToJsonDataContract reads back with FromJsonDataContract.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CyviRel.ExternalConnectorHost.Json
{
    public static class JsonUtilities
    {
        /// <summary>
        /// Produces camelCase names and omits null properties.
        /// </summary>
        public static string ToJSON<T>(T obj)
            where T : class
        {
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
            serializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            serializerSettings.NullValueHandling = NullValueHandling.Ignore;
            return JsonConvert.SerializeObject(obj, serializerSettings);
        }

        public static string ToJsonDataContract<T>(T obj)
            where T : class
        {
            // Simple dictionary format writes a dictionary as a plain JSON object such as {"a":1},
            // not as an array of Key/Value entries; FromJsonDataContract uses the same setting so
            // both sides agree.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings()
            {
                UseSimpleDictionaryFormat = true
            });

            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);

                // Decodes the serializer output as UTF-8.
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static string ToConfigurationJSON<T>(T obj)
            where T : class
        {
            // Default settings keep the declared property names and write nulls, unlike ToJSON.
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
            return JsonConvert.SerializeObject(obj, serializerSettings);
        }

        public static T FromJSON<T>(string json)
            where T : class
        {
            // Json.NET's default matching of property names ignores case, so camelCase output from
            // ToJSON still maps back onto PascalCase properties.
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T FromJsonDataContract<T>(string json)
            where T : class
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings()
            {
                UseSimpleDictionaryFormat = true
            });

            // The input is encoded as UTF-8 before reading, to match ToJsonDataContract.
            using (MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                return (T)ser.ReadObject(ms);
            }
        }

        public static T FromConfigurationJSON<T>(string json)
            where T : class
        {
            // Reads with default settings, the same way as FromJSON.
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
