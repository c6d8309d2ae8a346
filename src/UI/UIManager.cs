/*
 * Opens at most one view per type under the first root canvas found and keeps the list of open
 * views. A new view is built while inactive, so all its components are added and its R_ fields are
 * filled before activation runs their Awake. CloseView and CleanUp keep the list in step with the
 * scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Blocks.UI
{
    public static class UIManager
    {
        private static readonly List<UIBaseView> views = new List<UIBaseView>();

        public static T OpenView<T>() where T : UIBaseView
        {
            foreach (UIBaseView open in views)
            {
                // Unity's null check skips views whose object was destroyed without CloseView; an
                // open view of T or of a subclass is returned as it is.
                if (open != null && open is T)
                {
                    return (T) open;
                }
            }

            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            // With no root canvas, the view stays at the scene root.
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
            {
                if (canvas.isRootCanvas)
                {
                    go.transform.SetParent(canvas.transform);
                    break;
                }
            }

            var view = go.AddComponent<T>();
            // Each public field whose name starts with R_ gets a child object of the same name
            // holding a new component of the field's type; a field R_Title of type Text gets a
            // child "R_Title" with a Text. The field type must be a Component.
            foreach (var field in typeof(T).GetFields())
            {
                if (field.Name.StartsWith("R_"))
                {
                    var part = new GameObject(field.Name);
                    part.transform.SetParent(go.transform);
                    field.SetValue(view, part.AddComponent(field.FieldType));
                }
            }

            views.Add(view);
            go.SetActive(true);
            return view;
        }

        public static void CloseView(UIBaseView view)
        {
            views.Remove(view);
            // Deactivated first because Destroy only takes effect later in the frame.
            view.gameObject.SetActive(false);
            Object.Destroy(view.gameObject);
        }

        public static void CleanUp()
        {
            // Forgets the views without destroying them.
            views.Clear();
        }
    }
}
