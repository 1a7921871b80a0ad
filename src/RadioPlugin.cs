/*
 * Adds a buildable radio piece to the hammer once Jotunn has registered the game's prefabs, with a
 * model built in code rather than loaded from an asset. Awake binds the audio settings and
 * subscribes RegisterRadio to PrefabManager.OnPrefabsRegistered. RegisterRadio first resolves the
 * hammer table, the three build materials and the workbench, and stops if any of them is missing.
 * It then configures the Piece, copies a chest material into RadioBaseMaterial, builds the mesh,
 * adds RadioBehaviour, renders the icon and registers the prefab. RadioBaseMaterial must be set
 * before any model helper runs, because those helpers clone it.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PlaceableRadio
{
    /// <summary>
    /// Jotunn's NetworkCompatibility attribute makes clients and server all carry this mod at a
    /// matching version, compared down to the patch number of ModVersion.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class RadioPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.example_author.placeableradio";
        public const string ModName = "Placeable Radio";
        public const string ModVersion = "1.3.4";
        public const string PrefabName = "piece_placeable_radio";

        /// <summary>
        /// These statics are filled in Awake and read elsewhere in the assembly through internal
        /// access, so nothing may read them before this plugin has woken.
        /// </summary>
        internal static ConfigEntry<string> TrackDirectory;
        internal static ConfigEntry<float> AudibleDistance;
        internal static ConfigEntry<float> Volume;
        /// <summary>
        /// Holds the folder of the plugin's own DLL, or the general BepInEx plugin folder when
        /// GetDirectoryName returns null.
        /// </summary>
        internal static string PluginDirectory;
        internal static BepInEx.Logging.ManualLogSource ModLogger;
        /// <summary>
        /// Set in RegisterRadio from the wooden chest and stays null if no usable chest material is
        /// found; every model helper clones it rather than editing it.
        /// </summary>
        private static Material RadioBaseMaterial;

        private void Awake()
        {
            ModLogger = Logger;
            PluginDirectory = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            TrackDirectory = Config.Bind(
                "Audio", "TrackDirectory", "Tracks",
                "Folder containing track01, track02 and subsequent MP3, OGG or WAV files. Relative paths are resolved from the mod folder.");
            // AcceptableValueRange makes BepInEx clamp the setting, so an edited value of 200 is
            // read back as 100.
            AudibleDistance = Config.Bind("Audio", "AudibleDistance", 25f, new ConfigDescription("Maximum distance at which the radio can be heard.", new AcceptableValueRange<float>(5f, 100f)));
            Volume = Config.Bind("Audio", "Volume", 0.7f, new ConfigDescription("Local playback volume.", new AcceptableValueRange<float>(0f, 1f)));

            // Registration waits for this event because the hammer, workbench and material prefabs
            // are not available yet during Awake.
            PrefabManager.OnPrefabsRegistered += RegisterRadio;
        }

        private void RegisterRadio()
        {
            // All lookups run before the prefab is created, so a failed lookup leaves no
            // half-built piece behind.
            PieceTable hammerPieces = GetHammerPieceTable();
            Piece.Requirement wood = CreateRequirement("FineWood", 10);
            Piece.Requirement bronze = CreateRequirement("Bronze", 2);
            Piece.Requirement surtlingCore = CreateRequirement("SurtlingCore", 1);
            CraftingStation station = GetCraftingStation("piece_workbench");
            if (hammerPieces == null || wood == null || bronze == null || surtlingCore == null || station == null)
            {
                Logger.LogError("Radio registration prerequisites were unavailable after prefab registration.");
                // Returning here skips the unsubscribe at the end, so the handler stays attached
                // and tries again the next time the event fires.
                return;
            }

            // Jotunn creates the prefab, and BuildRadioModel then strips whatever renderer, mesh
            // filter or collider it came with.
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            if (prefab == null) { Logger.LogError("Could not create the radio prefab."); return; }

            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = "Radio";
            piece.m_description = "A radio that plays music for nearby Vikings.";
            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_usage = Piece.UsageTagFlags.TerrainAndCustom | Piece.UsageTagFlags.EnabledUsage;
            piece.m_craftingStation = station;
            // Costs 10 fine wood, 2 bronze and 1 surtling core, in that order in the build menu.
            piece.m_resources = new[] { wood, bronze, surtlingCore };
            piece.m_notOnTiltingSurface = true;
            // Must run before BuildRadioModel, because BuildDirectRadioMesh and CreatePrimitive
            // clone this material.
            RadioBaseMaterial = FindValheimPieceMaterial();
            BuildRadioModel(prefab);
            prefab.AddComponent<RadioBehaviour>();
            // Rendered after the model and behaviour are in place, so the icon shows the finished
            // mesh.
            piece.m_icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);

            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            // Registering with ZNetScene lets networked instances of the radio be spawned and
            // loaded by prefab name.
            PrefabManager.Instance.RegisterToZNetScene(prefab);
            // The Contains check keeps the table free of a duplicate entry if registration runs
            // more than once.
            if (!hammerPieces.m_pieces.Contains(prefab)) hammerPieces.m_pieces.Add(prefab);
            PrefabManager.OnPrefabsRegistered -= RegisterRadio;
            Logger.LogInfo("Registered the placeable radio using Valheim 1.0 native build tags.");
        }

        private static PieceTable GetHammerPieceTable()
        {
            // ObjectDB.instance can be null, for example before a world is loaded, so the lookup
            // falls back to Jotunn's PrefabManager.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : PrefabManager.Instance.GetPrefab("Hammer");
            ItemDrop item = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // The hammer's buildable pieces live in the shared item data of its ItemDrop; any
            // missing link along the way yields null.
            return item != null ? item.m_itemData.m_shared.m_buildPieces : null;
        }

        private static CraftingStation GetCraftingStation(string prefabName)
        {
            GameObject station = PrefabManager.Instance.GetPrefab(prefabName);
            return station != null ? station.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// m_recover is set so the materials are refunded when the radio is deconstructed.
        /// </summary>
        private static Piece.Requirement CreateRequirement(string itemName, int amount)
        {
            GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : PrefabManager.Instance.GetPrefab(itemName);
            ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            // Returning null lets RegisterRadio's combined null check abort the whole
            // registration.
            if (item == null) { ModLogger.LogError("Could not resolve build material: " + itemName); return null; }
            return new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true };
        }

        private static Material FindValheimPieceMaterial()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            if (prefab == null) { ModLogger.LogWarning("Could not find the vanilla wooden chest material source."); return null; }

            // Includes inactive children and takes the first renderer whose shared material and
            // shader are both set; the shared material is returned but never changed, since
            // callers make copies of it.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null) return renderer.sharedMaterial;
            }
            ModLogger.LogWarning("The vanilla wooden chest has no usable material.");
            return null;
        }

        /// <summary>
        /// Afterwards the prefab has exactly one collider, the box below, and its visible geometry
        /// lives on the Visual child.
        /// </summary>
        private static void BuildRadioModel(GameObject prefab)
        {
            Renderer placeholder = prefab.GetComponent<Renderer>();
            if (placeholder != null) UnityEngine.Object.DestroyImmediate(placeholder);
            MeshFilter placeholderMesh = prefab.GetComponent<MeshFilter>();
            if (placeholderMesh != null) UnityEngine.Object.DestroyImmediate(placeholderMesh);

            Collider placeholderCollider = prefab.GetComponent<Collider>();
            if (placeholderCollider != null) UnityEngine.Object.DestroyImmediate(placeholderCollider);

            // The box spans y 0 to 0.86 (centre 0.43, half height 0.43) and 1.26 wide, covering
            // the body and its 1.25-wide trims; the handle and antenna above 0.86 fall outside it.
            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0.43f, 0f);
            collider.size = new Vector3(1.26f, 0.86f, 0.48f);

            GameObject visual = new GameObject("Visual");
            // Parenting without keeping world position and zeroing the offset puts the mesh in the
            // prefab's own coordinates, the same space the collider uses.
            visual.transform.SetParent(prefab.transform, false);
            visual.transform.localPosition = Vector3.zero;

            BuildDirectRadioMesh(visual);
        }

        private static void BuildDirectRadioMesh(GameObject visual)
        {
            // Each entry becomes one texel of the palette texture, and the paletteIndex given to
            // AddMeshBox is a position in this array.
            Color[] palette = new[]
            {
                new Color(0.34f, 0.16f, 0.045f), // wood
                new Color(0.12f, 0.055f, 0.018f), // dark trim
                new Color(0.025f, 0.024f, 0.021f), // face
                new Color(0.11f, 0.095f, 0.07f), // speaker body
                new Color(0.72f, 0.48f, 0.12f), // hub
                new Color(0.55f, 0.32f, 0.08f), // brass
                new Color(0.65f, 0.045f, 0.015f), // LED
                new Color(0.38f, 0.38f, 0.34f)  // steel antenna
            };

            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            // The body spans y 0.04 to 0.74, and the two 0.06-thick trims centred at 0.755 and
            // 0.035 cap it; the front faces toward negative z.
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.39f, 0f), new Vector3(1.20f, 0.70f, 0.42f), Quaternion.identity, 0, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.755f, 0f), new Vector3(1.25f, 0.06f, 0.46f), Quaternion.identity, 1, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.035f, 0f), new Vector3(1.25f, 0.06f, 0.46f), Quaternion.identity, 1, palette.Length);
            // The face plate spans z -0.2345 to -0.2095, so it stands just proud of the body front
            // at -0.21.
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.40f, -0.222f), new Vector3(1.08f, 0.56f, 0.025f), Quaternion.identity, 2, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(-0.34f, 0.40f, -0.25f), new Vector3(0.34f, 0.34f, 0.035f), Quaternion.identity, 3, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0.34f, 0.40f, -0.25f), new Vector3(0.34f, 0.34f, 0.035f), Quaternion.identity, 3, palette.Length);
            // Five grille bars per speaker, at vertical offsets -0.11, -0.055, 0, 0.055 and 0.11
            // from the speaker centre.
            for (int i = -2; i <= 2; i++)
            {
                AddMeshBox(vertices, triangles, uvs, new Vector3(-0.34f, 0.40f + i * 0.055f, -0.275f), new Vector3(0.30f, 0.014f, 0.012f), Quaternion.identity, 4, palette.Length);
                AddMeshBox(vertices, triangles, uvs, new Vector3(0.34f, 0.40f + i * 0.055f, -0.275f), new Vector3(0.30f, 0.014f, 0.012f), Quaternion.identity, 4, palette.Length);
            }
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.56f, -0.25f), new Vector3(0.22f, 0.16f, 0.035f), Quaternion.identity, 4, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.56f, -0.273f), new Vector3(0.17f, 0.105f, 0.018f), Quaternion.identity, 5, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(-0.065f, 0.29f, -0.275f), new Vector3(0.09f, 0.09f, 0.04f), Quaternion.identity, 4, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0.065f, 0.29f, -0.275f), new Vector3(0.09f, 0.09f, 0.04f), Quaternion.identity, 4, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.16f, -0.275f), new Vector3(0.045f, 0.045f, 0.025f), Quaternion.identity, 6, palette.Length);
            // The two posts lean 16 degrees in opposite directions around z and meet the crossbar
            // at y 0.99 to form the handle.
            AddMeshBox(vertices, triangles, uvs, new Vector3(-0.39f, 0.88f, 0.02f), new Vector3(0.07f, 0.26f, 0.075f), Quaternion.Euler(0f, 0f, -16f), 1, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0.39f, 0.88f, 0.02f), new Vector3(0.07f, 0.26f, 0.075f), Quaternion.Euler(0f, 0f, 16f), 1, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0f, 0.99f, 0.02f), new Vector3(0.78f, 0.075f, 0.075f), Quaternion.identity, 1, palette.Length);
            AddMeshBox(vertices, triangles, uvs, new Vector3(0.48f, 1.08f, 0.06f), new Vector3(0.025f, 0.60f, 0.025f), Quaternion.Euler(0f, 0f, -10f), 7, palette.Length);

            Mesh mesh = new Mesh { name = "PlaceableRadio_DirectMesh" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, uvs);
            // Each face owns its four vertices, so the recalculated normals stay flat per face and
            // edges look sharp.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // Point filtering and clamping keep each UV on a single solid colour without blending
            // neighbouring texels.
            Texture2D texture = new Texture2D(palette.Length, 1, TextureFormat.RGBA32, false) { name = "PlaceableRadio_Palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels(palette);
            texture.Apply();

            // White leaves the palette texture untinted; the texture goes into _MainTex or
            // _BaseMap, whichever the cloned shader has.
            Material material = new Material(RadioBaseMaterial) { name = "PlaceableRadio_AtlasMaterial", color = Color.white };
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);

            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The LED gets a part of its own, sized and placed like the palette's LED box, whose
            // material RadioBehaviour finds by name and lights while the radio is on.
            CreatePrimitive(visual.transform, "Indicator", PrimitiveType.Cube, new Vector3(0f, 0.16f, -0.275f), new Vector3(0.045f, 0.045f, 0.025f), palette[6]);
        }

        /// <summary>
        /// Appends one box of 24 vertices and 12 triangles to the shared lists; faces are front,
        /// back, left, right, top and bottom, each wound clockwise as seen from outside, which
        /// Unity draws as the front side.
        /// </summary>
        private static void AddMeshBox(List<Vector3> vertices, List<int> triangles, List<Vector2> uvs, Vector3 center, Vector3 size, Quaternion rotation, int paletteIndex, int paletteSize)
        {
            Vector3 h = size * 0.5f;
            Vector3[] corners =
            {
                new Vector3(-h.x,-h.y,-h.z), new Vector3(h.x,-h.y,-h.z), new Vector3(h.x,h.y,-h.z), new Vector3(-h.x,h.y,-h.z),
                new Vector3(-h.x,-h.y,h.z), new Vector3(h.x,-h.y,h.z), new Vector3(h.x,h.y,h.z), new Vector3(-h.x,h.y,h.z)
            };
            int[,] faces =
            {
                {0,3,2,1},{4,5,6,7},{4,7,3,0},{1,2,6,5},{3,7,6,2},{4,0,1,5}
            };
            // Every vertex of the box samples the centre of its palette texel, so for 8 colours
            // the LED, index 6, gets u = 6.5 / 8 = 0.8125.
            var uv = new Vector2((paletteIndex + 0.5f) / paletteSize, 0.5f);
            for (int face = 0; face < 6; face++)
            {
                // start is the index of the face's first new vertex, so the two triangles (0,1,2)
                // and (0,2,3) reference only that face's quad.
                int start = vertices.Count;
                for (int i = 0; i < 4; i++)
                {
                    // Corners are rotated around the box centre before being offset, so tilted
                    // parts such as the antenna turn in place.
                    vertices.Add(center + rotation * corners[faces[face, i]]);
                    uvs.Add(uv);
                }
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }
        }

        /// <summary>
        /// Rotating the cylinders 90 degrees around x points their axis along z, toward the front;
        /// an x of exactly zero is named as the right speaker.
        /// </summary>
        private static void CreateSpeaker(Transform parent, float x, float y, Color face, Color hub, Color trim)
        {
            CreatePrimitive(parent, x < 0f ? "LeftSpeaker" : "RightSpeaker", PrimitiveType.Cylinder, new Vector3(x, y, -0.257f), new Vector3(0.32f, 0.025f, 0.32f), face, Quaternion.Euler(90f, 0f, 0f));
            CreatePrimitive(parent, x < 0f ? "LeftSpeakerHub" : "RightSpeakerHub", PrimitiveType.Cylinder, new Vector3(x, y, -0.279f), new Vector3(0.105f, 0.025f, 0.105f), hub, Quaternion.Euler(90f, 0f, 0f));
            for (int i = -2; i <= 2; i++)
            {
                // The top and bottom grille bars are 0.20 long and the three middle bars 0.27.
                float length = (i == -2 || i == 2) ? 0.20f : 0.27f;
                CreatePrimitive(parent, (x < 0f ? "Left" : "Right") + "Grille" + i, PrimitiveType.Cube, new Vector3(x, y + i * 0.055f, -0.294f), new Vector3(length, 0.014f, 0.012f), trim);
            }
        }

        /// <summary>
        /// Merges every mesh under visual into one mesh per material colour; colours are compared
        /// exactly as dictionary keys, and the first material seen for a colour is used for its
        /// group.
        /// </summary>
        private static void BakeRadioModel(GameObject visual)
        {
            MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
            Dictionary<Color, List<CombineInstance>> parts = new Dictionary<Color, List<CombineInstance>>();
            Dictionary<Color, Material> materials = new Dictionary<Color, Material>();
            foreach (MeshFilter filter in filters)
            {
                Renderer renderer = filter.GetComponent<Renderer>();
                if (filter.sharedMesh == null || renderer == null || renderer.sharedMaterial == null) continue;
                Color key = renderer.sharedMaterial.color;
                if (!parts.TryGetValue(key, out List<CombineInstance> combine)) { combine = new List<CombineInstance>(); parts.Add(key, combine); materials.Add(key, renderer.sharedMaterial); }
                // Multiplying visual's world-to-local matrix by the part's local-to-world matrix
                // expresses each part in visual's own space, so the baked mesh keeps the parts'
                // placement.
                combine.Add(new CombineInstance { mesh = filter.sharedMesh, subMeshIndex = 0, transform = visual.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix });
            }
            // The source objects are removed only after every part has been collected, leaving
            // just the baked parts under visual.
            foreach (MeshFilter filter in filters) UnityEngine.Object.DestroyImmediate(filter.gameObject);
            int index = 0;
            foreach (KeyValuePair<Color, List<CombineInstance>> pair in parts)
            {
                GameObject part = new GameObject("BakedPart" + index++);
                part.transform.SetParent(visual.transform, false);
                Mesh mesh = new Mesh { name = "PlaceableRadio_BakedPart" + index };
                // Submeshes are merged and the stored matrices applied, giving one single-material
                // mesh per colour.
                mesh.CombineMeshes(pair.Value.ToArray(), true, true);
                mesh.RecalculateBounds();
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = materials[pair.Key];
            }
        }

        /// <summary>
        /// Builds a single coloured primitive under parent at a local position, scale and optional
        /// rotation, with no collider of its own.
        /// </summary>
        private static GameObject CreatePrimitive(Transform parent, string objectName, PrimitiveType type, Vector3 position, Vector3 scale, Color color, Quaternion? rotation = null)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = objectName;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.transform.localRotation = rotation ?? Quaternion.identity;

            Collider primitiveCollider = part.GetComponent<Collider>();
            // The primitive's collider is removed so that the prefab's box stays its only
            // collider.
            if (primitiveCollider != null) UnityEngine.Object.DestroyImmediate(primitiveCollider);

            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null && RadioBaseMaterial != null)
            {
                // Each part gets its own copy of the base material, so changing one part's colour
                // leaves the others unchanged.
                renderer.sharedMaterial = new Material(RadioBaseMaterial) { name = "PlaceableRadio_" + objectName, color = color };
            }
            else if (renderer != null && renderer.material != null)
            {
                // Without a base material, reading renderer.material makes Unity create a
                // per-renderer material instance, which is then tinted.
                renderer.material.color = color;
            }
            return part;
        }
    }
}
