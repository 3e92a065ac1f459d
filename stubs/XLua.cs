// Replacement for xLua, handing on to NLua (Lua 5.4). The attributes are markers for xLua's code
// generator, which is not rebuilt.
using System;
using System.Collections.Generic;
using System.Text;

namespace XLua
{
    public class HotfixAttribute : Attribute { }
    public class CSharpCallLuaAttribute : Attribute { }
    public class LuaCallCSharpAttribute : Attribute { }

    public delegate byte[] CustomLoader(ref string filepath);

    public class LuaTable
    {
        readonly NLua.Lua lua;
        internal LuaTable(NLua.Lua lua) { this.lua = lua; }
        public T GetInPath<T>(string path) => (T)(object)lua.GetFunction(typeof(T), path);
    }

    public class LuaEnv
    {
        readonly NLua.Lua lua = new NLua.Lua();
        readonly List<CustomLoader> loaders = new List<CustomLoader>();

        public LuaEnv()
        {
            Global = new LuaTable(lua);
            lua.RegisterFunction("__log", typeof(UnityEngine.Debug).GetMethod("Log"));
            lua.RegisterFunction("__search", this, GetType().GetMethod(nameof(Search)));
            lua.DoString(@"print = function(...) local t = table.pack(...) for i = 1, t.n do t[i] = tostring(t[i]) end __log(table.concat(t, '\t')) end
table.insert(package.searchers, 2, __search)");
        }

        public LuaTable Global { get; }
        public void AddLoader(CustomLoader loader) => loaders.Add(loader);
        public object[] DoString(string chunk) => lua.DoString(chunk);

        // package.searchers entry: the first loader that returns bytes gives the module's chunk.
        public object Search(string name)
        {
            foreach (var loader in loaders)
            {
                var path = name;
                var bytes = loader(ref path);
                if (bytes != null) return lua.LoadString(Encoding.UTF8.GetString(bytes), "@" + path);
            }
            return $"\n\tno custom loader found '{name}'";
        }
    }
}
