/*
 * Keeps an ordered list of bundle names whose folders exist and reads files from those bundles.
 * Bundles are searched in the order they were first loaded, so an earlier bundle wins when two
 * bundles hold the same file name.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Blocks
{
    public class AssetsLoader
    {
        public static readonly AssetsLoader I = new AssetsLoader();

        private readonly List<string> entities = new List<string>();

        /// <summary>
        /// Returns whether the bundle folder exists; a bundle already in the list keeps its place
        /// and is not added twice.
        /// </summary>
        public bool LoadEntity(string entity, bool logMissing, bool reload)
        {
            var path = Path.Combine(AssetsConst.LocalAssetsPath, entity);
            if (!Directory.Exists(path))
            {
                if (logMissing)
                {
                    Debug.LogError("Assets entity not found: " + path);
                }
                return false;
            }

            if (!entities.Contains(entity))
            {
                entities.Add(entity);
            }
            return true;
        }

        /// <summary>
        /// Only the list is cleared; the files on disk stay.
        /// </summary>
        public void CleanUp()
        {
            entities.Clear();
        }

        /// <summary>
        /// Returns null when no listed bundle has the file; name may include subfolders, such as
        /// "ui/main.lua".
        /// </summary>
        public byte[] LoadFile(string name)
        {
            foreach (var entity in entities)
            {
                var path = Path.Combine(AssetsConst.LocalAssetsPath, entity, name);
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
            return null;
        }
    }
}
