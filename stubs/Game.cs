// Stand-in for the game's own types that the plug-in calls: characters and players, equipment visuals, network objects and their data, AI, pieces, language, messages and the UI's open panels.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every run.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked { int h = 5381; foreach (char c in s) h = h * 33 ^ c; return h; }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        int i = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? go.name.Substring(0, i) : go.name;
    }
}

public class HitData
{
    public float m_damage;
    private Character m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() { return m_attacker; }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public bool m_tamed, m_inAttack, m_dodging, m_staggering, m_running, m_swimming;

    public bool IsDead() { return m_health <= 0f; }
    public bool IsTamed() { return m_tamed; }
    public bool InAttack() { return m_inAttack; }
    public bool InDodge() { return m_dodging; }
    public bool IsStaggering() { return m_staggering; }
    public bool IsRunning() { return m_running; }
    public bool IsSwimming() { return m_swimming; }

    /// <summary>
    /// Only subtracts the hit's damage from health, unless already dead. The game's RPC_Damage also
    /// deals with ownership, blocking and damage modifiers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_health -= hit.m_damage;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    public bool m_blocking, m_drawingBow;
    protected VisEquipment m_visEquipment;

    protected virtual void Awake() { m_visEquipment = GetComponent<VisEquipment>(); }
    public bool IsBlocking() { return m_blocking; }
    public bool IsDrawingBow() { return m_drawingBow; }
    public VisEquipment GetVisEquipment() { return m_visEquipment; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_placeMode, m_teleporting, m_inEmote;
    private Transform m_attachPoint;
    private bool m_attached, m_attachedToShip, m_inBed;

    public Player() { m_faction = Faction.Players; }

    public bool InPlaceMode() { return m_placeMode; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InEmote() { return m_inEmote; }
    public bool IsAttached() { return m_attached; }
    public bool IsAttachedToShip() { return m_attached && m_attachedToShip; }
    public bool InBed() { return m_attached && m_inBed; }

    /// <summary>Sits, lies or stands at the attach point and stays there until AttachStop.</summary>
    public void AttachStart(Transform attachPoint, bool isBed, bool onShip)
    {
        m_attached = true; m_attachPoint = attachPoint; m_inBed = isBed; m_attachedToShip = onShip;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop() { m_attached = false; m_attachPoint = null; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_attached && m_attachPoint != null) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum HelmetHairType { Default, Hidden, HiddenHat }
        public string m_name;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items) if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }
}

/// <summary>Shows the equipped items: each item's prefab is spawned on its joint when the item changes.</summary>
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer = true, m_isArmorStand;
    public Transform m_helmet, m_rightHand;
    public SkinnedMeshRenderer m_bodyModel;
    public GameObject m_helmetItemInstance, m_rightItemInstance;
    public ItemDrop.ItemData.HelmetHairType m_helmetHideHair, m_helmetHideBeard;
    private ZNetView m_nview;
    private int m_helmetItem, m_currentHelmetItemHash, m_rightItem, m_currentRightItemHash;

    private void Awake() { m_nview = GetComponentInParent<ZNetView>(); }
    private void Update() { UpdateEquipmentVisuals(); }

    public void SetHelmetItem(string name) { m_helmetItem = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(); }
    public void SetRightItem(string name) { m_rightItem = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        if (m_currentHelmetItemHash != m_helmetItem) {
            UnityEngine.Object.Destroy(m_helmetItemInstance);
            m_currentHelmetItemHash = m_helmetItem;
            m_helmetItemInstance = AttachItem(m_helmetItem, m_helmet);
        }
        if (m_currentRightItemHash != m_rightItem) {
            UnityEngine.Object.Destroy(m_rightItemInstance);
            m_currentRightItemHash = m_rightItem;
            m_rightItemInstance = AttachItem(m_rightItem, m_rightHand);
        }
    }

    private static GameObject AttachItem(int hash, Transform joint)
    {
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null || joint == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, joint.position, joint.rotation);
        go.transform.SetParent(joint, true);
        return go;
    }
}

/// <summary>Network clock; the time runs with the frames.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_uid = 1;
    private double m_netTime;

    private void Awake() { instance = this; }
    private void Update() { m_netTime += Time.deltaTime; }
    public long GetUID() { return m_uid; }
    /// <summary>
    /// Counts only the seconds of the frames run here, from a fixed start. The game's network time
    /// follows the server.
    /// </summary>
    public DateTime GetTime() { return new DateTime(2000, 1, 1).AddTicks((long)(m_netTime * TimeSpan.TicksPerSecond)); }
}

/// <summary>Networked data of one object; each change raises DataRevision.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> m_data = new Dictionary<string, object>();
    private long m_owner;
    public uint DataRevision { get; private set; }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }

    private T Get<T>(string key, T defaultValue) { return m_data.TryGetValue(key, out object v) && v is T t ? t : defaultValue; }
    private void Put(string key, object value)
    {
        if (m_data.TryGetValue(key, out object old) && old.Equals(value)) return;
        m_data[key] = value;
        DataRevision++;
    }

    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(name, defaultValue); }
    public void Set(string name, int value) { Put(name, value); }
    public void Set(string name, long value) { Put(name, value); }
    public void Set(string name, float value) { Put(name, value); }
    public void Set(string name, Vector3 value) { Put(name, value); }

    /// <summary>Takes another client's data as the network hands it on; the owner stays.</summary>
    public void Deserialize(ZDO from)
    {
        m_data.Clear();
        foreach (var kv in from.m_data) m_data[kv.Key] = kv.Value;
        DataRevision = from.DataRevision;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); m_zdo.SetOwner(ZNet.instance != null ? ZNet.instance.GetUID() : 0L); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && ZNet.instance != null && m_zdo.GetOwner() == ZNet.instance.GetUID(); }
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> Instances = new List<BaseAI>();
    private bool m_alerted;
    private Character m_targetCreature;

    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }

    public static List<BaseAI> GetAllInstances() { return Instances; }
    public static bool IsEnemy(Character a, Character b) { return a.m_faction != b.m_faction; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public bool IsAlerted() { return m_alerted; }
    public void SetTarget(Character target) { m_targetCreature = target; }
    public Character GetTargetCreature() { return m_targetCreature; }
}

public class Piece : MonoBehaviour { }

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string m_language = "English";
    public string GetSelectedLanguage() { return m_language; }
    public void SetLanguage(string language) { m_language = language; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public string m_lastTopLeft = "";

    private void Awake() { instance = this; }

    /// <summary>Shows the message: here it is printed.</summary>
    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.TopLeft) m_lastTopLeft = text;
        System.Console.WriteLine("[Message " + type + "] " + text);
    }
}

// Open panels: each answers from the state that the host sets.
public static class Menu { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Console { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class TextInput { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class StoreGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Minimap { public static bool m_open; public static bool IsOpen() { return m_open; } }

public class Chat
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() { return m_focused; }
}
