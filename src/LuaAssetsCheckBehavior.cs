/*
 * Forwards asset-check callbacks to Lua functions taken from the script table of the sibling
 * LuaUIBehavior. Update polls once per frame until the table is available, caches the four handler
 * functions and then stops polling. Each call passes the table as the first argument, so the Lua
 * handlers receive it as self. Callbacks that arrive before binding, or whose handler is missing,
 * do nothing.
 */
using Blocks.Lua;
using UnityEngine;
using UnityEngine.UI;
using XLua;

namespace Blocks
{
    public class LuaAssetsCheckBehavior : MonoBehaviour, IAssetsCheckListener
    {
        private LuaFunction m_WaittingUpdateFunc;
        private LuaFunction m_UpdateAssetsFunc;
        private LuaFunction m_DecompressFunc;
        private LuaFunction m_FinishedFunc;

        private LuaUIBehavior behavior;

        private LuaTable table;
        /// <summary>
        /// Becomes true after the handlers are bound, and makes every later Update return at once.
        /// </summary>
        private bool instanted;

        private void Awake()
        {
            instanted = false;
            behavior = GetComponent<LuaUIBehavior>();
        }

        private void Update()
        {
            if (instanted)
            {
                return;
            }

            if (behavior == null)
            {
                return;
            }
            
            table = behavior.GetScriptTable();
            // The script table may not exist yet on early frames; the lookup repeats on the next
            // frame.
            if (table == null)
            {
                return;
            }
                    
            m_WaittingUpdateFunc = table.Get<LuaFunction>("OnWaittingUpdate");
            
            m_UpdateAssetsFunc = table.Get<LuaFunction>("OnUpdateAssets");
            
            m_DecompressFunc = table.Get<LuaFunction>("OnDecompressFiles");
            
            m_FinishedFunc = table.Get<LuaFunction>("OnCheckFinished");
            
            instanted = true;
            
        }
        
        public void OnWaittingUpdate()
        {
            if (m_WaittingUpdateFunc != null)
            {
                m_WaittingUpdateFunc.Call(table);
            }
        }

        public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            if (m_UpdateAssetsFunc != null)
            {
                m_UpdateAssetsFunc.Call(table, filename, progress, downloaded, total, speed);
            }
        }

        public void OnDecompressFiles(string fileName, float progress)
        {
            if (m_DecompressFunc != null)
            {
                m_DecompressFunc.Call(table, fileName, progress);
            }
        }

        public void OnCheckFinished(AssetsCheckError error, string errorMsg)
        {
            if (m_FinishedFunc != null)
            {
                // The error enum is passed to Lua as its integer value.
                m_FinishedFunc.Call(table, (int) error, errorMsg);
            }
        }

        private void OnDestroy()
        {
            m_UpdateAssetsFunc = null;
            m_DecompressFunc = null;
            
        }
    }
}
