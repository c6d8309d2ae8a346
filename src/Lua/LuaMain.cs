/*
 * Runs one Lua environment whose require loads modules from the loaded asset bundles, so require
 * "main" reads main.lua from the first bundle in AssetsLoader's list that holds it.
 */
using XLua;

namespace Blocks.Lua
{
    public class LuaMain
    {
        public static readonly LuaMain I = new LuaMain();

        private LuaEnv luaEnv;

        /// <summary>
        /// Replaces any earlier environment, so tables taken from the old one should no longer be
        /// used; Require before the first Launch fails.
        /// </summary>
        public void Launch(string module)
        {
            if (luaEnv != null)
            {
                luaEnv.Dispose();
            }
            luaEnv = new LuaEnv();
            luaEnv.AddLoader((ref string filepath) => AssetsLoader.I.LoadFile(filepath + ".lua"));
            Require(module);
        }

        public LuaTable Require(string module)
        {
            return luaEnv.DoString("return require '" + module + "'")[0] as LuaTable;
        }
    }
}
