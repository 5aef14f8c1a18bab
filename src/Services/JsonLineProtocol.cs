/*
 * Converts one JSON request text into one compact JSON response for both the TCP line server and
 * the WebSocket server, echoing the request id and merging in the executor's result properties.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObroBex.PosBridge.Services
{
    /// <summary>
    /// Yerel soket ve WebSocket üzerinde aynı JSON mesajlarını yorumlar (tek satır text).
    /// </summary>
    public static class JsonLineProtocol
    {
        /// <summary>
        /// Bir JSON isteğini yürütür, yanıt JSON döner (id eşleştirilmiş).
        /// </summary>
        public static string ProcessRequest(string line, IJsonCommandExecutor executor)
        {
            // Null or whitespace-only input yields null, which both servers treat as "send nothing
            // back".
            line = line?.Trim() ?? "";
            if (line.Length == 0)
                return null;

            try
            {
                JObject req = JObject.Parse(line);
                string id = req["id"]?.ToString();
                // "cmd" wins over "command" and "params" over "p"; missing parameters become an
                // empty object.
                string cmd = req["cmd"]?.ToString() ?? req["command"]?.ToString();
                JToken paramsTok = req["params"] ?? req["p"] ?? new JObject();
                JObject res = executor.Execute(cmd, paramsTok);
                // The id is stored as a string, so {"id":1} comes back with "id":"1"; a result
                // property named "id" overwrites it because properties are copied afterwards.
                var outObj = new JObject { ["id"] = id };
                foreach (var prop in res.Properties())
                    outObj[prop.Name] = prop.Value;
                return outObj.ToString(Formatting.None);
            }
            catch (JsonException ex)
            {
                // Malformed JSON is answered with ok:false and the parser message, without an id
                // because none could be read.
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "JSON parse hatası",
                    ["detail"] = ex.Message
                }.ToString(Formatting.None);
            }
        }
    }
}
