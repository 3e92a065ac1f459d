/*
 * Hands xLua every public type of the assembly named Nakama, loaded by name when the list is read,
 * so those types can be called from Lua.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using XLua;

    public static class NakamaHotfix
    {
        [LuaCallCSharp]
        public static List<Type> LuaCallCSharp
        {
            get
            {
                List<Type> lua_call_cs_list = new List<Type>();
                Type[] types = Assembly.Load("Nakama").GetExportedTypes();
                lua_call_cs_list.AddRange(types);
                return lua_call_cs_list;
            }
        }
    }
