using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;


namespace MeshServersCommon.code
{
    /// <summary>
    /// A custom JSON converter to enable proper serialization and de-serialization of IPEndPoint objects.
    /// </summary>
    public class IPEndPointConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IPEndPoint);
        }

        /// <summary>
        /// Expects a "address:port" string. IPv6 text contains colons, so the port is taken
        /// after the last colon.
        /// </summary>
        public override object ReadJson(
          JsonReader reader,
          Type objectType,
          object existingValue,
          JsonSerializer serializer)
        {
            // Load JObject from stream.
            JToken token = JToken.Load(reader);
            string ipEndPointParameters = token.ToString();
            if (!string.IsNullOrWhiteSpace(ipEndPointParameters))
            {
                var separator = ipEndPointParameters.LastIndexOf(':');
                // A string with no colon throws ArgumentOutOfRangeException, and a bad address or
                // port throws FormatException.
                return new IPEndPoint(IPAddress.Parse(ipEndPointParameters.Substring(0, separator)), int.Parse(ipEndPointParameters.Substring(separator + 1)));
            }
            return null;
        }


        public override void WriteJson(
          JsonWriter writer,
          Object value,
          JsonSerializer serializer)
        {
            JToken token = null;
            var ipEndPoint = (IPEndPoint)value;
            if (ipEndPoint != null)
            {
                // Written as a plain string, the form that ReadJson parses back.
                token = JToken.FromObject(string.Format("{0}:{1}", ipEndPoint.Address, ipEndPoint.Port));
            }
            // When the value is null nothing is written at all, not even a JSON null.
            token?.WriteTo(writer);
        }
    }
}
