/*
 * Runs a named command with JSON parameters and returns a JSON object.
 */
using Newtonsoft.Json.Linq;

namespace ObroBex.PosBridge.Services
{
    public interface IJsonCommandExecutor
    {
        JObject Execute(string command, JToken parameters);
    }
}
