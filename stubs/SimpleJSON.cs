// Replacement for SimpleJSON, on System.Text.Json.
using System.Text.Json;

namespace SimpleJSON
{
    public class JSONNode
    {
        internal JsonElement element;
        public string Value => element.ToString();
    }

    public class JSONArray : JSONNode
    {
        public int Count => element.GetArrayLength();
        public JSONNode this[int index] => JSON.Wrap(element[index]);
    }

    public static class JSON
    {
        public static JSONNode Parse(string text) => Wrap(JsonDocument.Parse(text).RootElement);
        internal static JSONNode Wrap(JsonElement e) => e.ValueKind == JsonValueKind.Array ? new JSONArray { element = e } : new JSONNode { element = e };
    }
}
