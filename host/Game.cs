// Stand-in for the game and the BepInEx loader: loads Plugin, builds a small world, runs frames and typed commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HelmetToggleMod;
using UnityEngine;

public class Game
{
    /// <summary>
    /// Seconds per frame. Wait turns seconds into a count of these: 0.5 s is Math.Round(0.5 × 60) =
    /// 30 frames.
    /// </summary>
    public const float Step = 1f / 60f;
    public readonly Plugin Plugin;
    public readonly Player Local, Remote;
    public readonly BaseAI Enemy;
    private readonly GameObject _loader;
    private readonly Chair _chair, _craftingChair;
    /// <summary>
    /// DataRevision of the local ZDO when it was last copied onto the remote one. Frame copies
    /// again only when that revision has moved on.
    /// </summary>
    private uint _synced;

    /// <summary>Loads the plug-in with its settings in configFolder, then builds the world.</summary>
    public Game(string configFolder)
    {
        // Destroys whatever an earlier Game left in the static scene list before the new world is
        // built.
        World.Clear();
        // These three come first because each one's Awake sets its static instance. ZNetView.Awake
        // reads ZNet's uid for the owner, Player.Message reads MessageHud, and item spawning reads
        // ObjectDB.
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach (string item in new[] { "HelmetBronze", "HelmetTrollLeather", "Club" }) {
            var prefab = new GameObject(item);
            // Each item prefab gets a renderer box 0.26 × 0.24 × 0.3 m, centred 0.1 m above its
            // origin. Show counts a helmet as shown while any renderer under it is enabled.
            prefab.AddComponent<Renderer>().localBounds = new Bounds(new Vector3(0f, 0.1f, 0f), new Vector3(0.26f, 0.24f, 0.3f));
            db.m_items.Add(prefab);
        }
        // Must be set before the plug-in is added, because BaseUnityPlugin's constructor opens the
        // GUID's .cfg file under Paths.ConfigPath.
        Paths.ConfigPath = configFolder;
        _loader = new GameObject("BepInEx_Manager");
        // AddComponent runs the plug-in's Awake and OnEnable at once, before the players and seats
        // below exist.
        Plugin = _loader.AddComponent<Plugin>();

        Local = MakePlayer("Local");
        // Player.Message only reaches MessageHud for this player.
        Player.m_localPlayer = Local;
        Remote = MakePlayer("Remote");
        // Owner 2 differs from ZNet's uid 1, so ZNetView.IsOwner is false for the remote player
        // and true for the local one.
        Remote.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
        // Two seats 10 m apart. "sit crafting" picks the one at the piece_craftingtable; any other
        // argument picks the piece_table one.
        _chair = MakeSeat(new Vector3(0f, 0f, 0f), "piece_table");
        _craftingChair = MakeSeat(new Vector3(10f, 0f, 0f), "piece_craftingtable");

        var enemy = new GameObject("Greydwarf");
        enemy.transform.position = new Vector3(0f, 0f, 100f);
        enemy.AddComponent<Character>();
        Enemy = enemy.AddComponent<BaseAI>();
        // The first frame runs every new behaviour's Update, so VisEquipment spawns both bronze
        // helmets before any command is read.
        Frame();
    }

    private static Transform Bone(string name, Transform parent, Vector3 local)
    {
        Transform t = new GameObject(name).transform;
        // worldPositionStays is false, so the local values are kept and `local` is the offset from
        // the parent.
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    /// <summary>A player with a body rig bound in its rest pose, wearing a bronze helmet.</summary>
    private static Player MakePlayer(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<ZNetView>();
        VisEquipment ve = go.AddComponent<VisEquipment>();
        Transform visual = Bone("Visual", go.transform, Vector3.zero);
        // With the player at the origin, world heights are: Hips 1, Spine1 1.25, Head 1.6,
        // Helmet_attach 1.7. The right hand ends at (0.25, 0.87, 0).
        Transform hips = Bone("Hips", visual, new Vector3(0f, 1f, 0f));
        Transform spine = Bone("Spine1", hips, new Vector3(0f, 0.25f, 0f));
        Transform head = Bone("Head", spine, new Vector3(0f, 0.35f, 0f));
        Transform arm = Bone("RightArm", spine, new Vector3(0.2f, 0.2f, 0f));
        Transform fore = Bone("RightForeArm", arm, new Vector3(0.05f, -0.3f, 0f));
        Transform hand = Bone("RightHand", fore, new Vector3(0f, -0.28f, 0f));
        SkinnedMeshRenderer body = visual.gameObject.AddComponent<SkinnedMeshRenderer>();
        body.rootBone = hips;
        body.bones = new[] { hips, spine, head, arm, fore, hand };
        // Each bind pose is the inverse of its bone's position and rotation relative to Visual as
        // built. This binds the rig in the pose set up above.
        body.sharedMesh = new Mesh {
            bindposes = body.bones.Select(b => Matrix4x4.TRS(visual.InverseTransformPoint(b.position),
                Quaternion.Inverse(visual.rotation) * b.rotation, Vector3.one).inverse).ToArray()
        };
        ve.m_bodyModel = body;
        ve.m_helmet = Bone("Helmet_attach", head, new Vector3(0f, 0.1f, 0f));
        ve.m_rightHand = hand;
        // Only records the helmet's hash. The prefab is spawned on Helmet_attach by VisEquipment's
        // Update in the next frame.
        ve.SetHelmetItem("HelmetBronze");
        // Added last, so Humanoid.Awake finds the VisEquipment already on the object.
        return go.AddComponent<Player>();
    }

    /// <summary>A chair facing +z with a table piece 0.5 m in front of it: a top and four legs, all solid.</summary>
    private static Chair MakeSeat(Vector3 at, string table)
    {
        Chair chair = new GameObject("piece_chair").AddComponent<Chair>();
        chair.transform.position = at;
        chair.m_attachPoint = Bone("attach", chair.transform, Vector3.zero);
        var piece = new GameObject(table);
        piece.AddComponent<Piece>();
        // The table's origin is 1 m ahead along +z. With a top 1 m deep, its near edge is 0.5 m
        // from the chair.
        piece.transform.position = at + new Vector3(0f, 0f, 1f);
        void Box(Vector3 center, Vector3 size)
        {
            // Each collider gets its own child object on the piece layer, because
            // Physics.OverlapSphere filters by the layer of the object holding the collider.
            var part = new GameObject("collider") { layer = LayerMask.NameToLayer("piece") };
            part.transform.SetParent(piece.transform, false);
            BoxCollider box = part.AddComponent<BoxCollider>();
            box.center = center; box.size = size;
        }
        // Top: 1.6 × 1 m and 5 cm thick, spanning heights 0.75 to 0.8 m.
        Box(new Vector3(0f, 0.775f, 0f), new Vector3(1.6f, 0.05f, 1f));
        foreach (float x in new[] { -0.7f, 0.7f })
            foreach (float z in new[] { -0.4f, 0.4f }) Box(new Vector3(x, 0.375f, z), new Vector3(0.08f, 0.75f, 0.08f));
        return chair;
    }

    public static ZDO Zdo(Player p) { return p.GetComponent<ZNetView>().GetZDO(); }

    /// <summary>
    /// One frame. The remote player is the local one as another client sees it: the network hands on its pose before
    /// the frame and its ZDO after it.
    /// </summary>
    public void Frame()
    {
        // The remote copy takes the local pose before World.Frame, so code running on it during
        // the frame sees the same position.
        Remote.transform.SetPositionAndRotation(Local.transform.position, Local.transform.rotation);
        World.Frame(Step);
        ZDO from = Zdo(Local);
        // Deserialize also copies DataRevision. The next copy therefore happens only after a Set
        // changes one of the local values.
        if (from.DataRevision != _synced) { Zdo(Remote).Deserialize(from); _synced = from.DataRevision; }
    }

    /// <summary>
    /// Rounds to whole frames: 0.01 s gives 1 frame, 0.005 s gives 0, and a negative time runs
    /// none.
    /// </summary>
    public void Wait(float seconds) { for (int i = (int)Math.Round(seconds / Step); i > 0; i--) Frame(); }

    /// <summary>Runs one typed command; false after quit.</summary>
    public bool Run(string line)
    {
        // At most two parts: the command word and everything after its first space, which arg then
        // trims.
        string[] w = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        string arg = w.Length > 1 ? w[1].Trim() : "";
        VisEquipment ve = Local.GetVisEquipment();
        switch (w[0]) {
            // Enum.Parse ignores case, so "key h" presses KeyCode.H; an unknown name throws out of
            // Run. The press lasts one frame, because World.Frame clears Input.Pressed at its end.
            case "key": Input.Pressed.Add((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); Frame(); break;
            case "wait": Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
            // Each of these flags is true for exactly one frame and then cleared.
            case "attack": Local.m_inAttack = true; Frame(); Local.m_inAttack = false; break;
            case "block": Local.m_blocking = true; Frame(); Local.m_blocking = false; break;
            case "bow": Local.m_drawingBow = true; Frame(); Local.m_drawingBow = false; break;
            case "hit":
                var hit = new HitData { m_damage = 1f };
                hit.SetAttacker(Enemy.GetComponent<Character>());
                // Sender 0, 1 damage, the enemy as attacker. No frame runs for this command.
                Local.RPC_Damage(0L, hit);
                break;
            case "enemy":
                // Puts the enemy arg metres along +z from the local player, alerted and targeting
                // it.
                Enemy.transform.position = Local.transform.position + new Vector3(0f, 0f, float.Parse(arg, CultureInfo.InvariantCulture));
                Enemy.SetAlerted(true);
                Enemy.SetTarget(Local);
                break;
            // AttachStart moves the player onto the seat at once. Player.Update keeps it there
            // each frame until stand.
            case "sit": Local.AttachStart((arg == "crafting" ? _craftingChair : _chair).m_attachPoint, false, false); break;
            case "stand": Local.AttachStop(); break;
            // Any argument other than "on" turns it off, here and in build and item.
            case "menu": Menu.m_visible = arg == "on"; break;
            case "build": Local.m_placeMode = arg == "on"; break;
            case "dead": Local.m_health = 0f; break;
            case "lang": Localization.instance.SetLanguage(arg); break;
            case "data": // custom data as a loaded character holds it: "data Key Value"
                string[] kv = arg.Split(new[] { ' ' }, 2);
                // Without a value the key holds an empty string: "data Key" sets Key to "".
                Local.m_customData[kv[0]] = kv.Length > 1 ? kv[1] : "";
                break;
            case "item":
                // Both the item data and the visual hash change. The club appears on the hand in
                // the next frame.
                Local.m_rightItem = arg == "on" ? new ItemDrop.ItemData { m_name = "Club" } : null;
                ve.SetRightItem(arg == "on" ? "Club" : null);
                break;
            // The remote copy gets the same helmet. An empty argument clears both.
            case "helmet": ve.SetHelmetItem(arg); Remote.GetVisEquipment().SetHelmetItem(arg); break;
            case "set":
                // "Section.Key value": sections hold spaces but no dot, keys neither.
                int dot = arg.IndexOf('.'), space = dot < 0 ? -1 : arg.IndexOf(' ', dot);
                var entry = space < 0 ? null : Plugin.Config[arg.Substring(0, dot), arg.Substring(dot + 1, space - dot - 1)];
                if (entry == null) { System.Console.WriteLine("no setting: " + arg); break; }
                // Text that does not parse as the setting's type throws out of Run. A changed
                // value saves the file and raises SettingChanged.
                entry.SetSerializedValue(arg.Substring(space + 1));
                System.Console.WriteLine("set " + arg.Substring(0, space) + " = " + entry.GetSerializedValue());
                break;
            case "show":
                System.Console.WriteLine(Show("local", Local));
                System.Console.WriteLine(Show("remote", Remote));
                break;
            case "quit": return false;
            default: System.Console.WriteLine("unknown command: " + line); break;
        }
        return true;
    }

    private string Show(string who, Player p)
    {
        ZDO z = Zdo(p);
        VisEquipment ve = p.GetVisEquipment();
        GameObject h = ve.m_helmetItemInstance;
        bool shown = h != null && h.GetComponentsInChildren<Renderer>().Any(r => r.enabled);
        string s = who + ": mode=" + z.GetInt("HelmetToggle_mode") + " spot=" + z.GetVec3("HelmetToggle_spot", Vector3.zero)
            + " yaw=" + z.GetFloat("HelmetToggle_yaw").ToString("0.0", CultureInfo.InvariantCulture)
            + " helmet=" + (h == null ? "none" : h.transform.position + " under " + (h.transform.parent != null ? h.transform.parent.name : "none") + (shown ? "" : " hidden"))
            + " hand=" + ve.m_rightHand.position;
        // The message line and the custom data are printed for the local player only.
        if (p != Local) return s;
        return s + "\n  message: " + MessageHud.instance.m_lastTopLeft
            + "\n  custom data: " + string.Join(", ", p.m_customData.Select(kv => kv.Key + "=" + kv.Value));
    }

    /// <summary>Quits: the loader's object goes first, so the plug-in's OnDestroy runs, then the world.</summary>
    public void Quit()
    {
        // Destroying the loader first runs the plug-in's OnDisable and OnDestroy while the players
        // still exist.
        UnityEngine.Object.Destroy(_loader);
        World.Clear();
    }

    public static void Main(string[] args)
    {
        // The first argument is the settings folder; without one, BepInEx/config under the working
        // directory is used.
        var game = new Game(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        string line;
        // Each line is trimmed, and the loop ends at the end of input or on quit.
        while ((line = System.Console.ReadLine()) != null && game.Run(line.Trim())) { }
        game.Quit();
    }
}
