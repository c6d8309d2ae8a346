// Stand-in for xLua's LuaTable over an NLua table.
namespace XLua
{
    public class LuaTable
    {
        internal readonly NLua.LuaTable m_Table;

        internal LuaTable(NLua.LuaTable table)
        {
            m_Table = table;
        }

        public T Get<T>(string key)
        {
            return LuaEnv.Wrap(new[] {m_Table[key]})[0] is T value ? value : default;
        }
    }
}
