// Stand-in for the game's own types (global namespace), not the game itself: build pieces and
// their costs, items and the item database, crafting stations, players, hover and use, text
// localisation, the network session, the scene's prefabs, and networked objects with their shared
// state (ZDO). One process plays every peer: each network view that wakes is a peer of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name;
    public string m_description;
    public bool m_enabled;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources;
    public bool m_notOnTiltingSurface;
    public Sprite m_icon;

    public enum PieceCategory
    {
        Furniture
    }

    [Flags]
    public enum UsageTagFlags
    {
        TerrainAndCustom = 1,
        EnabledUsage = 2
    }

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();

        public sealed class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class CraftingStation : MonoBehaviour
{
}

public class Humanoid : MonoBehaviour
{
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public sealed class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => _words[key] = value;

    // Each $word with a translation is replaced by it; the rest stays as it is.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match => _words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

public sealed class ZNet
{
    public static ZNet instance;
    private readonly bool _dedicated;

    public ZNet(bool dedicated)
    {
        _dedicated = dedicated;
    }

    public bool IsDedicated() => _dedicated;
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}

public sealed class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    internal readonly List<ZNetView> Views = new List<ZNetView>();
    internal long Owner;

    public void Set(int hash, bool value) => _values[hash] = value;

    public void Set(int hash, int value) => _values[hash] = value;

    public bool GetBool(int hash, bool defaultValue = false) => _values.TryGetValue(hash, out object value) ? (bool)value : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out object value) ? (int)value : defaultValue;
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>The host part's: the next view to wake joins this ZDO as a peer that does not own it.</summary>
    public static ZDO m_initZDO;
    private static long s_lastPeer;
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();
    private ZDO _zdo;
    private long _peer;

    private void Awake()
    {
        _peer = ++s_lastPeer;
        _zdo = m_initZDO ?? new ZDO { Owner = _peer };
        m_initZDO = null;
        _zdo.Views.Add(this);
    }

    public bool IsValid() => _zdo != null;

    public bool IsOwner() => _zdo.Owner == _peer;

    public ZDO GetZDO() => _zdo;

    public void Register(string name, Action<long> f) => _rpcs[name] = f;

    public void Register<T>(string name, Action<long, T> f) => _rpcs[name] = f;

    // With no target the call reaches the handler on the view that owns the ZDO, with the caller's
    // peer id as its sender.
    public void InvokeRPC(string method, params object[] parameters)
    {
        ZNetView owner = _zdo.Views.Find(view => view.IsOwner());
        Delegate handler;
        if (owner != null && owner._rpcs.TryGetValue(method, out handler))
        {
            handler.DynamicInvoke(new object[] { _peer }.Concat(parameters).ToArray());
        }
    }
}

public static class StringExtensionMethods
{
    // The same text gives the same number in every process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 17;
            foreach (char c in text)
            {
                hash = hash * 31 + c;
            }
            return hash;
        }
    }
}
