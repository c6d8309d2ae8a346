/*
 * A persistent singleton that keeps the screen awake and lowers background loading priority.
 * Restart tears down the current UI, either by emptying the first root canvas or by building a new
 * one. It then reruns startup through IRestart after the frame ends.
 */
using System.Collections;
using UnityEngine;
using Blocks.UI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Blocks
{
    public class GameManager : MonoBehaviour
    {
        public static GameManager I;

        void Awake()
        {
            I = this;
            DontDestroyOnLoad(this);
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Application.backgroundLoadingPriority = ThreadPriority.BelowNormal;
            
        }
        public void Restart()
        {
            var canvases = FindObjectsOfType<Canvas>();
            Canvas root = null;
            // Only the first root canvas found is emptied; any other root canvases are left alone.
            for (int i = 0; i < canvases.Length;++i)
            {
                var c = canvases[i];
                if (c.isRootCanvas)
                {
                    root = c;
                    break;
                }
            }

            if (root != null)
            {
                UIManager.CleanUp();
                foreach (Transform t in root.transform)
                {
                    Destroy(t.gameObject);
                }
                
            }
            else
            {
                CreateNewUI();
            }
            
            // This runs on both branches, so startup reruns whether the UI was emptied or built
            // fresh.
            StartCoroutine(IRestart());
        }

        IEnumerator IRestart()
        {
            // Destroy takes effect at the end of the frame, so waiting here lets the old UI
            // objects go away before the entry view is looked up again.
            yield return new WaitForEndOfFrame();
            AssetsChecker.I.ResetAssetsCheck();
            AssetsLoader.I.CleanUp();
            yield return GameEntry.I.Entry();
        }

        /// <summary>
        /// Builds a screen-space overlay canvas on the UI layer. An EventSystem is added only if
        /// none exists, so an existing one is not duplicated. Restart ignores the returned object.
        /// </summary>
        private static GameObject CreateNewUI()
        {
            var uiRoot = new GameObject("Canvas")
            {
                layer = LayerMask.NameToLayer("UI")
            };
            var canvas = uiRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            uiRoot.AddComponent<CanvasScaler>();
            uiRoot.AddComponent<GraphicRaycaster>();
            if (FindObjectOfType<EventSystem>() == null)
            {
                var evtRoot = new GameObject("EventSystem");
                evtRoot.AddComponent<EventSystem>();
                evtRoot.AddComponent<StandaloneInputModule>();
                evtRoot.AddComponent<TouchInputModule>();
            }

            return uiRoot;
        }
    }
}
