using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // The plate prefabs and their art come from the mod's asset bundle; this loads them, puts them
    // in the game's prefab directory and moves their materials onto the game's Standard shader.
    internal static class PlateBundle
    {
        /// <summary>
        /// Looked for in the plugin's "assets" folder.
        /// </summary>
        internal const string FileName = "brivilin.shipwrighttransport.assets";

        static readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
        static AssetBundle bundle;

        /// <summary>
        /// True only when every style found its prefab; a style whose prefab did load can still be
        /// bought when others are missing.
        /// </summary>
        internal static bool Loaded => prefabs.Count == PlateData.Styles.Length;

        // The game's own Standard shader, found on a game item's material.
        internal static Shader GameStandard { get; private set; }

        // The shaders the bundle's materials came with, so they're never taken for the game's.
        static readonly HashSet<Shader> bundleShaders = new HashSet<Shader>();

        // Loads the bundle and picks out the plate prefabs, 650-655.
        internal static void Load(string pluginDirectory)
        {
            string path = Path.Combine(Path.Combine(pluginDirectory, "assets"), FileName);
            if (!File.Exists(path)) { Log.Error("Plates: " + path + " is missing, so there are no name plates."); return; }

            bundle = AssetBundle.LoadFromFile(path);
            if (!bundle) { Log.Error("Plates: " + path + " could not be loaded."); return; }

            foreach (GameObject prefab in bundle.LoadAllAssets<GameObject>())
            {
                SaveablePrefab saveable = prefab.GetComponent<SaveablePrefab>();
                // Only prefabs whose index belongs to a style are kept; a second prefab with the
                // same index replaces the first.
                if (!saveable || PlateData.StyleOfPrefab(saveable.prefabIndex) == null) continue;
                // a prefab that already carries the component keeps it
                if (!prefab.GetComponent<PlateItem>()) prefab.AddComponent<PlateItem>();
                prefabs[saveable.prefabIndex] = prefab;
            }
            // Taken right after loading, while the plates still use the bundle's shaders, so the
            // game's "Standard" can later be told from the bundle's shader of the same name.
            foreach (Material material in StandardMaterials()) bundleShaders.Add(material.shader);
            if (Loaded) Log.Info("Plates: bundle loaded, prefabs 650-655.");
            else Log.Error("Plates: the bundle has " + prefabs.Count + " of the " + PlateData.Styles.Length + " plate prefabs.");
        }

        internal static GameObject Prefab(PlateStyle style)
            => prefabs.TryGetValue(style.PrefabIndex, out GameObject found) ? found : null;

        // Switches the plates' Standard-shader materials to the game's own Standard shader, keeping
        // their keywords and render queue, so the game's fog covers them.
        internal static void UseGameShader(PrefabsDirectory directory)
        {
            try
            {
                List<Material> materials = StandardMaterials();
                // Nothing to switch, or nowhere to look.
                if (!directory || materials.Count == 0) return;

                // the first material of a game item on a Standard shader that isn't one of the bundle's
                Shader gameShader = null;
                string source = null;
                GameObject[] directoryPrefabs = directory.directory ?? new GameObject[0];
                for (int i = 0; i < directoryPrefabs.Length && gameShader == null; i++)
                {
                    // Plate prefabs carry PlateItem from Load, so a plate's own material is never
                    // taken for the game's.
                    if (!directoryPrefabs[i] || directoryPrefabs[i].GetComponent<PlateItem>()) continue;
                    foreach (Renderer renderer in directoryPrefabs[i].GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material material in renderer.sharedMaterials)
                            if (material && material.shader && material.shader.name == "Standard"
                                && !bundleShaders.Contains(material.shader))
                            {
                                gameShader = material.shader;
                                source = "prefab " + i + " '" + directoryPrefabs[i].name + "', material '" + material.name + "'";
                                break;
                            }
                        if (gameShader) break;
                    }
                }
                if (!gameShader)
                {
                    Log.Warn("Plates: no game item has a material on the game's Standard shader, so the plates keep the bundle's, which the fog doesn't cover.");
                    return;
                }

                GameStandard = gameShader;
                int switched = 0, onGameShader = 0;
                foreach (Material material in materials)
                {
                    if (material.shader != gameShader)
                    {
                        // Keywords and render queue are read before the swap and set back after
                        // it, since changing a material's shader can reset them.
                        string[] keywords = material.shaderKeywords;
                        int queue = material.renderQueue;
                        material.shader = gameShader;
                        material.shaderKeywords = keywords;
                        if (material.renderQueue != queue) material.renderQueue = queue;
                        switched++;
                    }
                    // Counts the materials that end on the game's shader, whether switched now or
                    // already on it; fewer than all of them is logged as an error.
                    if (material.shader && material.shader.GetInstanceID() == gameShader.GetInstanceID()) onGameShader++;
                }
                if (onGameShader < materials.Count)
                    Log.Error("Plates: only " + onGameShader + " of the " + materials.Count + " plate materials use the game's Standard shader (from " + source + ").");
                else if (switched > 0)
                    Log.Info("Plates: " + switched + " of their " + materials.Count + " materials now use the game's Standard shader (from " + source + "), so the fog covers them; each checked.");
            }
            catch (Exception e)
            {
                // Caught here, so Register in the same prefix still runs; any material not yet
                // switched keeps the bundle's shader.
                Log.Error("Plates: switching to the game's Standard shader failed: " + e);
            }
        }

        // The plate prefabs' Standard-shader materials, each once.
        static List<Material> StandardMaterials()
        {
            List<Material> materials = new List<Material>();
            // The Contains check keeps a material shared by several renderers to one entry.
            foreach (GameObject prefab in prefabs.Values)
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material material in renderer.sharedMaterials)
                        if (material && material.shader && material.shader.name == "Standard" && !materials.Contains(material))
                            materials.Add(material);
            return materials;
        }

        // Adds the plates to the game's directory, each at its own index, growing it where needed.
        internal static void Register(PrefabsDirectory directory)
        {
            if (!directory || prefabs.Count == 0) return;
            GameObject[] existing = directory.directory ?? new GameObject[0];
            int needed = 0;
            // One past the highest plate index, so 656 for prefab 655; a shorter directory grows
            // to that length, keeps its entries and gets empty slots.
            foreach (int index in prefabs.Keys) needed = Math.Max(needed, index + 1);
            if (existing.Length < needed)
            {
                GameObject[] grown = new GameObject[needed];
                Array.Copy(existing, grown, existing.Length);
                existing = grown;
            }
            foreach (KeyValuePair<int, GameObject> entry in prefabs)
            {
                // A plate always takes its index, even from another prefab; only that case is
                // logged.
                if (existing[entry.Key] && existing[entry.Key] != entry.Value)
                    Log.Warn("Plates: prefab index " + entry.Key + " held '" + existing[entry.Key].name + "'; the name plate takes it.");
                existing[entry.Key] = entry.Value;
            }
            // Assigned back, because growing makes a new array.
            directory.directory = existing;
        }

        // The face's wood, and the ornament mask on the styles that have one.
        internal static byte[] FaceWood(PlateStyle style) => TexturePixels(style.Key + "-face-wood", style, false);

        /// <summary>
        /// Null for styles without an ornament mask.
        /// </summary>
        internal static byte[] Ornaments(PlateStyle style)
            => style.Ornaments ? TexturePixels(style.Key + "-ornaments", style, true) : null;

        // A bundled texture's pixels, top row first: four bytes each, or only the red one for a
        // mask. Read once per texture; a missing or wrong-sized texture gives null.
        static byte[] TexturePixels(string name, PlateStyle style, bool mask)
        {
            // Null results are cached too, so a missing texture is looked for and logged only
            // once.
            if (texturePixels.TryGetValue(name, out byte[] cached)) return cached;
            byte[] bytes = null;
            try
            {
                Texture2D texture = bundle ? bundle.LoadAsset<Texture2D>(name) : null;
                // The layout is sized by the canvas, so a texture of any other size is refused.
                if (!texture || texture.width != style.CanvasWidth || texture.height != style.CanvasHeight)
                {
                    Log.Error("Plates: the bundle's " + name + " is missing or not "
                              + style.CanvasWidth + " x " + style.CanvasHeight + ".");
                }
                else
                {
                    int width = texture.width, height = texture.height;
                    // A texture that isn't readable throws here, and the catch below turns that
                    // into null.
                    Color32[] pixels = texture.GetPixels32();   // bottom row first, like the texture
                    bytes = new byte[width * height * (mask ? 1 : 4)];
                    for (int y = 0; y < height; y++)
                    {
                        // Rows are flipped so output row 0 is the top: at height 420, y 0 reads
                        // source row 419.
                        int row = (height - 1 - y) * width;
                        for (int x = 0; x < width; x++)
                        {
                            Color32 pixel = pixels[row + x];
                            int at = y * width + x;
                            // A mask keeps one byte per pixel, the red one; otherwise each pixel
                            // takes four bytes, in RGBA order.
                            if (mask) bytes[at] = pixel.r;
                            else
                            {
                                bytes[at * 4] = pixel.r;
                                bytes[at * 4 + 1] = pixel.g;
                                bytes[at * 4 + 2] = pixel.b;
                                bytes[at * 4 + 3] = pixel.a;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Plates: reading the bundle's " + name + " failed: " + e.Message);
                bytes = null;
            }
            texturePixels[name] = bytes;
            return bytes;
        }

        static readonly Dictionary<string, byte[]> texturePixels = new Dictionary<string, byte[]>();
    }

    // Before the directory's Start: moves the plates' materials onto the game's Standard shader and
    // puts the plates in the directory, so saved plates find their prefab.
    [HarmonyPatch(typeof(PrefabsDirectory), "Start")]
    static class PlateRegistrationPatch
    {
        /// <summary>
        /// Last priority runs this after other prefixes on Start, and both steps still come before
        /// Start's own body, so saved plates find their prefab when they load.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(PrefabsDirectory __instance)
        {
            PlateBundle.UseGameShader(__instance);
            PlateBundle.Register(__instance);
        }
    }
}
