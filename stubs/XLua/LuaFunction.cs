// Stand-in for xLua's LuaFunction over an NLua function.
using System;

namespace XLua
{
    public class LuaFunction
    {
        internal readonly NLua.LuaFunction m_Function;

        internal LuaFunction(NLua.LuaFunction function)
        {
            m_Function = function;
        }

        public object[] Call(params object[] args)
        {
            return LuaEnv.Wrap(m_Function.Call(Array.ConvertAll(args, LuaEnv.Unwrap)) ?? new object[0]);
        }
    }
}
