/*
 * Component that loads its named Lua module at Start and exposes the returned table;
 * GetScriptTable gives null until Start has run.
 */
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    public class LuaUIBehavior : MonoBehaviour
    {
        public string luaScript;

        private LuaTable scriptTable;

        private void Start()
        {
            scriptTable = LuaMain.I.Require(luaScript);
        }

        public LuaTable GetScriptTable()
        {
            return scriptTable;
        }
    }
}
