// Stand-in for xLua's LuaEnv over NLua: a Lua state whose require also asks the custom loaders, and whose
// print goes to Debug.Log. Tables and functions cross the border wrapped as XLua's LuaTable and LuaFunction.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace XLua
{
    public class LuaEnv : IDisposable
    {
        readonly NLua.Lua m_Lua = new NLua.Lua();
        readonly List<CustomLoader> m_Loaders = new List<CustomLoader>();

        public LuaEnv()
        {
            m_Lua.State.Encoding = Encoding.UTF8;
            m_Lua.RegisterFunction("__xlua_search", this, typeof(LuaEnv).GetMethod(nameof(Search), BindingFlags.Instance | BindingFlags.NonPublic));
            m_Lua.RegisterFunction("__xlua_log", null, typeof(Debug).GetMethod(nameof(Debug.Log)));
            // This print logs with no prefix; xLua's own print puts "LUA: " before the text.
            m_Lua.DoString(@"
                print = function(...)
                    local args = table.pack(...)
                    for i = 1, args.n do args[i] = tostring(args[i]) end
                    __xlua_log(table.concat(args, '\t', 1, args.n))
                end
                table.insert(package.searchers, 2, function(name) return __xlua_search(name) end)");
        }

        public object[] DoString(string chunk)
        {
            return Wrap(m_Lua.DoString(chunk));
        }

        public void AddLoader(CustomLoader loader)
        {
            m_Loaders.Add(loader);
        }

        object Search(string name)
        {
            foreach (var loader in m_Loaders)
            {
                var path = name;
                var bytes = loader(ref path);
                if (bytes != null)
                {
                    return m_Lua.LoadString(bytes, "@" + path);
                }
            }
            return "\n\tno custom loader file '" + name + "'";
        }

        internal static object[] Wrap(object[] values)
        {
            for (var i = 0; i < values.Length; i++)
            {
                if (values[i] is NLua.LuaTable table)
                {
                    values[i] = new LuaTable(table);
                }
                else if (values[i] is NLua.LuaFunction function)
                {
                    values[i] = new LuaFunction(function);
                }
            }
            return values;
        }

        internal static object Unwrap(object value)
        {
            return value is LuaTable table ? table.m_Table : value is LuaFunction function ? function.m_Function : value;
        }

        public void Dispose()
        {
            m_Lua.Dispose();
        }
    }
}
