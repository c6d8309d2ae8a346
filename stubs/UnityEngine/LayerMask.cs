// Stand-in for Unity's LayerMask: Unity's built-in layers.
using System;

namespace UnityEngine
{
    public static class LayerMask
    {
        static readonly string[] s_Layers = {"Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI"};

        public static int NameToLayer(string layerName)
        {
            // Only built-in layer names are found, so a project-defined layer gives -1 here,
            // unlike Unity.
            return Array.IndexOf(s_Layers, layerName);
        }
    }
}
