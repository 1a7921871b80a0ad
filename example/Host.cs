using Jotunn.Managers;
using UnityEngine;

namespace PlaceableRadio.Example
{
    /// <summary>
    /// The host's part, which the game, the loader and the modding library play in a real game: the
    /// game's prefabs that the radio's registration looks up, the start of the plug-in, the prefab
    /// registration event, and a player who places radios and steps the frames.
    /// </summary>
    public sealed class Host
    {
        public Host(bool dedicated = false)
        {
            PlayerLoop.Reset();
            PrefabManager.Reset();
            ZNet.instance = new ZNet(dedicated);
            ZNetScene.instance = new ZNetScene();
            ObjectDB.instance = new ObjectDB();
            Localization.instance = new Localization();
            Localization.instance.AddWord("KEY_Use", "E");

            HammerPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            AddItem("Hammer").m_itemData.m_shared.m_buildPieces = HammerPieces;
            AddItem("FineWood");
            AddItem("Bronze");
            AddItem("SurtlingCore");
            AddPrefab("piece_workbench").AddComponent<CraftingStation>();
            AddPrefab("piece_chest_wood").AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Piece", "_MainTex", "_EmissionColor")) { name = "woodchest" };
            Player = new GameObject("Player").AddComponent<Humanoid>();
        }

        public PieceTable HammerPieces { get; }
        public Humanoid Player { get; }

        public ItemDrop AddItem(string name)
        {
            GameObject item = AddPrefab(name);
            ObjectDB.instance.m_items.Add(item);
            return item.AddComponent<ItemDrop>();
        }

        /// <summary>Starts the plug-in as the loader does, on a GameObject of its own.</summary>
        public RadioPlugin StartPlugin() => new GameObject("BepInEx_Manager").AddComponent<RadioPlugin>();

        public void RegisterPrefabs() => PrefabManager.RaisePrefabsRegistered();

        /// <summary>Places the hammer's radio; given a radio's ZDO, as another peer's copy of it.</summary>
        public GameObject PlaceRadio(ZDO sharedWith = null)
        {
            ZNetView.m_initZDO = sharedWith;
            return Object.Instantiate(HammerPieces.m_pieces.Find(piece => piece.name == RadioPlugin.PrefabName));
        }

        public void Step(float seconds, float frame = 0.1f)
        {
            for (float passed = 0f; passed < seconds - frame / 2f; passed += frame)
            {
                PlayerLoop.Step(frame);
            }
        }

        private static GameObject AddPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }
    }
}
