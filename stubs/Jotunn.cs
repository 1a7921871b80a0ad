// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Entities, Jotunn.Managers, Jotunn.Utils),
// not the library itself: its id, the network-compatibility attribute, the custom prefab, the prefab
// manager with its registration event that the host part raises, and an icon maker that draws none.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        // Prefabs are made under an inactive parent, so that they never wake and their copies do.
        private readonly GameObject _container = new GameObject("_PrefabContainer");

        private PrefabManager()
        {
            _container.SetActive(false);
        }

        public static event Action OnPrefabsRegistered;

        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        /// <summary>The host part's: a new game, with no prefab and no handler left from the last.</summary>
        public static void Reset()
        {
            OnPrefabsRegistered = null;
            Instance = new PrefabManager();
        }

        /// <summary>The host part's: the game's prefabs are registered.</summary>
        public static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();

        public GameObject CreateEmptyPrefab(string name, bool addZNetView)
        {
            GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(_container.transform, false);
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>();
            }
            return prefab;
        }

        // The added prefabs first, then the game's.
        public GameObject GetPrefab(string name) => _prefabs.Concat(ZNetScene.instance.m_prefabs).FirstOrDefault(prefab => prefab.name == name);

        public void AddPrefab(CustomPrefab customPrefab) => _prefabs.Add(customPrefab.Prefab);

        public void RegisterToZNetScene(GameObject prefab)
        {
            if (!ZNetScene.instance.m_prefabs.Contains(prefab))
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }
    }

    public sealed class RenderManager
    {
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public static RenderManager Instance { get; } = new RenderManager();

        // Nothing is drawn: the icon is an empty sprite named after the prefab.
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name + "_Icon" };
    }
}
