/*
 * Extension helpers that convert an object to a JSON string and back with
 * DataContractJsonSerializer, building the serializer from the static type T rather than the
 * runtime type of the value.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Data;
namespace MeshWebCore.DataAccess {
    public static class SerializeUtils {

        static public string JSONSeliazeObject<T>(this T toSerialize)
        {

            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            string serializedString = string.Empty;
            using (MemoryStream stream1 = new MemoryStream())
            {
                ser.WriteObject(stream1, toSerialize);
                // WriteObject leaves the stream at its end, so it is rewound here; without this,
                // ReadToEnd would return an empty string.
                stream1.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream1))
                {
                    serializedString = streamReader.ReadToEnd();
                }

            }
            return serializedString;

        }

        static public object JSONDeserializeObject<T>(this T toDeserialize, string json)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));

            // The JSON string is encoded as UTF-16 bytes for the serializer to read.
            var jsonBytes = System.Text.Encoding.Unicode.GetBytes(json);
            using (var stream = new MemoryStream(jsonBytes))
            {
                return (T)ser.ReadObject(stream);
            }

        }
    }
}
