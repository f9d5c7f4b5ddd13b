/*
 * Decides where the player's helmet is shown (head, belt or a nearby table) and passes that choice
 * to the equipment visuals through the player's ZDO. Tick keeps a belt flag in the character's
 * custom data and runs a combat timer that Hit and EnemyOnMe reset. Every CheckEvery seconds it
 * picks a mode, using SeatedAtTable and its surface probes for the table spot, and Publish writes
 * mode, spot, yaw and an optional transfer stamp, but only on the owning client. Before reads
 * those ZDO values ahead of the visual update, sets up a HelmetHolder and forces a helmet rebuild
 * when needed, and After then hands the spawned helmet object to that holder. Init must run first,
 * because the other methods read the ConfigEntry fields it binds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HelmetToggleMod
{
    /// <summary>
    /// Core mod logic. Keeps armor effects unchanged while changing only the helmet's position.
    /// </summary>
    internal static class HelmetToggle
    {
        /// <summary>Int key in the player's ZDO: 0 = head, 1 = belt, 2 = table.</summary>
        public  const string KeyMode  = "HelmetToggle_mode";
        /// <summary>
        /// Table spot and facing yaw written by Publish. They are only meaningful while the mode is
        /// Table.
        /// </summary>
        private const string KeySpot = "HelmetToggle_spot";
        private const string KeyYaw  = "HelmetToggle_yaw";
        /// <summary>
        /// KeyTransfer holds the network time in ticks when a hand transfer began, and 0 means
        /// none. The From/Spot/Yaw keys record where the helmet came from, so observers can animate
        /// from the old table position.
        /// </summary>
        private const string KeyTransfer = "HelmetToggle_transfer";
        private const string KeyTransferFrom = "HelmetToggle_transferFrom";
        private const string KeyTransferSpot = "HelmetToggle_transferSpot";
        private const string KeyTransferYaw = "HelmetToggle_transferYaw";

        /// <summary>Belt mode flag stored on the character.</summary>
        private const string SaveKey = "HelmetToggle_hidden";
        /// <summary>Older key, moved to SaveKey when read.</summary>
        private const string OldSaveKey = "Rumours_helmHidden";

        /// <summary>How often helmet state is evaluated. How quickly the helmet follows the action.</summary>
        private const float CheckEvery = 0.25f;

        /// <summary>How often the reason combat mode is blocked is logged.</summary>
        private const float WhyEvery = 5.0f;
        /// <summary>
        /// Table probe tuning: support probes sit 9 cm out and must land within 3 cm of the spot
        /// height. A hit counts as a tabletop only if its normal.y is at least 0.8, about 37
        /// degrees from flat at most.
        /// </summary>
        private const float TableSupportRadius = 0.09f;
        private const float TableHeightTolerance = 0.03f;
        private const float TableMinUpNormal = 0.8f;
        private const float TableSearchStep = 0.2f;
        /// <summary>
        /// Three rings of 0.2 m let the surface search move the spot up to 0.6 m from the first
        /// choice.
        /// </summary>
        private const int TableSearchRings = 3;

        /// <summary>Helmet position mode.</summary>
        public const int Head  = 0;
        /// <summary>
        /// These values are stored in the ZDO under KeyMode. After relies on Head being the
        /// smallest, so mode &lt;= Head also skips the -1 returned by Before.
        /// </summary>
        public const int Belt  = 1;
        public const int Table = 2;

        // ------- settings --------------------------------------------

        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<bool>    AutoCombat;
        internal static ConfigEntry<bool> AtTable;
        internal static ConfigEntry<bool> AnimateTransfer;
        internal static ConfigEntry<float>   CombatLinger;
        internal static ConfigEntry<float>   CombatRange;
        internal static ConfigEntry<float>   TableRange;
        internal static ConfigEntry<float>   TableInset;
        internal static ConfigEntry<float>   BeltScale;
        internal static ConfigEntry<string>  BeltOffset;
        internal static ConfigEntry<string>  BeltAngles;
        internal static ConfigEntry<string>  TableAngles;
        internal static ConfigEntry<string>  TableExclude;
        internal static ConfigEntry<string>  Hoods;

        /// <summary>
        /// Cached parse results of the string settings, refreshed by ReadVectors so per-frame code
        /// never parses text.
        /// </summary>
        internal static Vector3    BeltOffsetV;
        internal static Vector3    TableAnglesV;
        internal static Quaternion BeltAnglesQ;

        /// <summary>
        /// _checkT counts down to the next state evaluation, and _whyT counts down to the next
        /// combat-reason log line.
        /// </summary>
        private static float _checkT;
        private static float _whyT;

        /// <summary>
        /// Axis directions are shared by the support probes and the first half of each search ring.
        /// </summary>
        private static readonly Vector3[] TableSupportDirections = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
        /// <summary>
        /// Normalized so the diagonal probes in a ring lie at the same distance as the axis probes.
        /// </summary>
        private static readonly Vector3[] TableDiagonalDirections =
        {
            new Vector3(1f, 0f, 1f).normalized,
            new Vector3(-1f, 0f, 1f).normalized,
            new Vector3(1f, 0f, -1f).normalized,
            new Vector3(-1f, 0f, -1f).normalized
        };

        /// <summary>
        /// Binds every setting. ReadVectors is called partway through, which only works because it
        /// reads just the three string settings already bound above it.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Key = cfg.Bind("1 - General", "ToggleKey", KeyCode.H,
                "Put the helmet on your head or hang it on your belt. Armor stays the same, only the look changes.");

            AutoCombat = cfg.Bind("1 - General", "AutoInCombat", true,
                "Wear your helmet automatically in combat when belt mode is enabled. Belt mode resumes after combat.");
            CombatLinger = cfg.Bind("1 - General", "CombatEndSeconds", 8f,
                "Combat counts as over this many seconds after your last attack, the last hit you took or the last enemy targeting you.");
            CombatRange = cfg.Bind("1 - General", "CombatRange", 25f,
                "An alerted enemy targeting you within this distance (m) counts as combat.");

            Hoods = cfg.Bind("1 - General", "Hoods", "HelmetFenring,HelmetTrollLeather,HelmetMage,HelmetMage_Ashlands",
                "Headgear treated as hoods (item names, comma separated): not hung on the belt, just taken off (hidden).");

            BeltOffset = cfg.Bind("2 - Belt", "Offset", "0.15,0.1,-0.3",
                "Helmet position on the belt: right, up, forward from the hip bone (m).");
            BeltAngles = cfg.Bind("2 - Belt", "Angles", "-30,180,0",
                "Helmet rotation on the belt (degrees x,y,z, relative to the character). The helmet follows the hip bone.");
            BeltScale = cfg.Bind("2 - Belt", "Scale", 1.0f,
                "Helmet size on the belt (1 = unchanged).");

            AtTable = cfg.Bind("3 - Table", "PutOnTable", true,
                "In belt mode, sitting on a chair or bench next to a table puts your helmet on the table.");
            TableRange = cfg.Bind("3 - Table", "SearchRange", 1.8f,
                "How far a table is searched for when you sit (m).");
            TableInset = cfg.Bind("3 - Table", "Inset", 1.0f,
                "The helmet is placed this far in from the table edge nearest to you (m).");
            TableAngles = cfg.Bind("3 - Table", "Angles", "0,0,0",
                "Extra rotation of the helmet on the table (degrees x,y,z). Lying on its side: try 0,0,90 or 0,0,-90; tipped over: 90,0,0 or -90,0,0.");
            // Reparses when a setting changes at runtime, so the cached vectors follow config
            // edits without a restart.
            BeltOffset.SettingChanged += (s, e) => ReadVectors();
            BeltAngles.SettingChanged += (s, e) => ReadVectors();
            TableAngles.SettingChanged += (s, e) => ReadVectors();
            ReadVectors();
            TableExclude = cfg.Bind("3 - Table", "Exclude", "cartography,crafting",
                "Tables whose internal name contains any of these are not used (comma separated).");
            AnimateTransfer = cfg.Bind("4 - Animation", "Enabled", true,
                "Use the right hand to move the helmet between your head, belt, and table. Requires a free right hand.");
        }

        /// <summary>Parse vectors once, not every frame.</summary>
        internal static void ReadVectors()
        {
            // Each value falls back to the vector given here if its text does not parse as three
            // numbers. Belt angles are stored as a quaternion, while table angles stay as Euler
            // degrees.
            BeltOffsetV  = Vec(BeltOffset.Value, new Vector3(0.1f,   0.1f,  -0.3f));
            BeltAnglesQ  = Quaternion.Euler(Vec(BeltAngles.Value,  new Vector3(0f, 180f, 0f)));
            TableAnglesV = Vec(TableAngles.Value, Vector3.zero);
        }

        /// <summary>Only Turkish keeps Turkish; every other language is English.</summary>
        private static string Say(string en, string tr)
        {
            // Falls back to English when localization is not created yet.
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Turkish" ? tr : en;
        }

        /// <summary>
        /// True while any menu, console, text field, focused chat, inventory, map or store is open,
        /// so typing the toggle key there does nothing.
        /// </summary>
        private static bool UiBusy()
        {
            if (Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return true;
            return false;
        }

        // ------- state and synchronization ----------------------------------------

        internal static bool Hidden(Player p)
        {
            // Reading also migrates the old key: it is always removed, and belt mode is carried
            // over only if the old value was "1".
            if (p.m_customData.TryGetValue(OldSaveKey, out string old)) {
                p.m_customData.Remove(OldSaveKey);
                if (old == "1") p.m_customData[SaveKey] = "1";
            }
            return p.m_customData.TryGetValue(SaveKey, out string v) && v == "1";
        }

        private static void SetHidden(Player p, bool on)
        {
            // The flag exists only as "1". Turning it off removes the key instead of storing "0".
            if (on) p.m_customData[SaveKey] = "1"; else p.m_customData.Remove(SaveKey);
        }

        /// <summary>
        /// Key handling and the combat timer run on every call, but mode evaluation is throttled to
        /// CheckEvery. The toggle sets _checkT to 0 so the new state is published on this same call, and
        /// sets _whyT to 0 so the combat reason is logged at once.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p.IsDead()) return;
            float dt = Time.deltaTime;
            bool keyToggled = false;

            if (Input.GetKeyDown(Key.Value) && !UiBusy() && !p.InPlaceMode()) {
                bool now = !Hidden(p);
                SetHidden(p, now);
                keyToggled = true;
                p.Message(MessageHud.MessageType.TopLeft,
                    now ? Say("Helmet belt mode", "Miğfer bel modunda") : Say("Helmet on", "Miğfer başta"), 0, null);
                Log.Info("Toggle key: " + (now ? "to belt" : "to head"));
                _checkT = 0f; _whyT = 0f;
            }

            // Time since the last local fight.
            _combatT += dt;
            // The timer is updated before the throttle check, so an attack between evaluations
            // still resets it.
            if (p.InAttack() || p.IsBlocking() || p.IsDrawingBow()) {
                _combatT = 0f; _why = "attack/block/bow";
            }
            _whyT   -= dt;
            _checkT -= dt;
            // With CheckEvery at 0.25 s and 60 frames per second, about one call in fifteen gets
            // past this point.
            if (_checkT > 0f) return;
            _checkT = CheckEvery;

            // keyToggled lets Publish animate the move back to the head when the key asked for it.
            // Returning here also skips the enemy scan whenever belt mode is off.
            if (!Hidden(p)) { Publish(p, Head, Vector3.zero, 0f, keyToggled); return; }

            // State-driven combat mode keeps belt mode queued after combat.
            if (AutoCombat.Value && EnemyOnMe(p)) _combatT = 0f;
            // True means combat still counts as active. For example, with CombatEndSeconds 8 and
            // the last attack 5 s ago, 5 < 8 and the helmet stays on the head; after 8 s it goes
            // back to the belt.
            bool inCombat = AutoCombat.Value && _combatT < CombatLinger.Value;

            if (inCombat && _whyT <= 0f) {
                Log.Info("Helmet should be on the belt but combat is active: " + _why);
                _whyT = WhyEvery;
            }

            int mode = inCombat ? Head : Belt;
            Vector3 spot = Vector3.zero;
            float yaw = 0f;
            // A table is only tried outside combat. On failure SeatedAtTable leaves spot and yaw
            // at zero, and the mode stays Belt.
            if (!inCombat && AtTable.Value && SeatedAtTable(p, out spot, out yaw)) mode = Table;
            Publish(p, mode, spot, yaw, keyToggled);
        }

        /// <summary>
        /// A transfer needs animation enabled, a network instance for the timestamp, an arm that
        /// HelmetTransfer.CanMoveArm allows, a spawned helmet object and headgear that is not a
        /// hood.
        /// </summary>
        private static bool CanStartTransfer(Player player)
        {
            if (!AnimateTransfer.Value || ZNet.instance == null ||
                !HelmetTransfer.CanMoveArm(player, IsSeatedOnChair(player))) return false;
            VisEquipment ve = player.GetVisEquipment();
            return ve != null && ve.m_helmet != null && HelmetInst.Invoke(ve) != null && !IsHood(ve);
        }

        /// <summary>
        /// Only the owner of the player's ZNetView writes. Other clients only read the result in
        /// Before.
        /// </summary>
        private static void Publish(Player p, int mode, Vector3 spot, float yaw, bool transferRequested = false)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null || !nv.IsOwner()) return;

            int oldMode = zdo.GetInt(KeyMode, Head);
            Vector3 oldSpot = oldMode == Table ? zdo.GetVec3(KeySpot, Vector3.zero) : Vector3.zero;
            // An animated move starts when the mode changes and either the key asked for it or the
            // helmet goes from belt to table on its own.
            if (oldMode != mode && (transferRequested || (oldMode == Belt && mode == Table)) &&
                CanStartTransfer(p)) {
                zdo.Set(KeyTransferFrom, oldMode);
                if (oldMode == Table) { zdo.Set(KeyTransferSpot, oldSpot); zdo.Set(KeyTransferYaw, zdo.GetFloat(KeyYaw, 0f)); }
                zdo.Set(KeyTransfer, ZNet.instance.GetTime().Ticks);
            } else if (oldMode != mode || !AnimateTransfer.Value) {
                // Clears a stale stamp when the mode changes without animation, or when animation
                // is disabled. While the mode stays the same and animation is on, the stamp is
                // kept so a running transfer continues.
                if (zdo.GetLong(KeyTransfer, 0L) != 0L) zdo.Set(KeyTransfer, 0L);
            }
            // Nothing is written when the mode is unchanged. At a table, a spot move of up to 5 cm
            // (0.0025 is 0.05 squared) also counts as unchanged, which keeps small probe
            // differences from causing rewrites.
            if (oldMode == mode && (mode != Table || (oldSpot - spot).sqrMagnitude <= 0.0025f)) return;
            zdo.Set(KeySpot, spot);
            zdo.Set(KeyYaw,  yaw);
            zdo.Set(KeyMode, mode);
            Log.Info("Helmet: " + (mode == Belt ? "belt" : mode == Head ? "head" : "table"));
        }

        /// <summary>Record combat when a player is hit.</summary>
        internal static void Hit(HitData hit)
        {
            Character attacker = hit.GetAttacker();
            // Hits with no attacker, or from the local player, do not count as combat.
            if (attacker == null || attacker == Player.m_localPlayer) return;
            _combatT = 0f;
            _why = "hit by " + attacker.name;
        }

        /// <summary>Seconds since the last combat activity, and what it was.</summary>
        private static float _combatT = 999f;
        /// <summary>
        /// Text of the last combat cause, overwritten by attacks, hits and enemies and read only by
        /// the throttled log.
        /// </summary>
        private static string _why = "";

        /// <summary>Is there an enemy alerted and targeting me nearby?</summary>
        private static bool EnemyOnMe(Player p)
        {
            // Distances are compared squared: a 25 m range gives 625.
            float r2 = CombatRange.Value * CombatRange.Value;
            Vector3 me = p.transform.position;
            // The first AI that is in range, has an untamed Character, is an enemy, is alerted and
            // targets this player sets the reason and ends the scan.
            foreach (BaseAI ai in BaseAI.GetAllInstances()) {
                if (ai == null || (ai.transform.position - me).sqrMagnitude > r2) continue;
                Character c = ai.GetComponent<Character>();
                if (c == null || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(c, p)) continue;
                if (!ai.IsAlerted()) continue;
                if (ai.GetTargetCreature() != p) continue;
                _why = "enemy targeting you: " + ai.name;
                return true;
            }
            return false;
        }

        /// <summary>Is this player seated on a chair or bench?</summary>
        internal static bool IsSeatedOnChair(Player p)
        {
            // Ship seats are excluded. The attach point must sit under a Chair component.
            if (p == null || !p.IsAttached() || p.IsAttachedToShip()) return false;
            Transform ap = AttachPoint.Invoke(p);
            return ap != null && ap.GetComponentInParent<Chair>() != null;
        }

        /// <summary>
        /// We are seated near a table; the nearest one is searched in a radius around the
        /// player and the helmet spot is chosen on the face nearest to the player.
        /// Uses the table's own colliders. Returns false if there is no table.
        /// </summary>
        private static bool SeatedAtTable(Player p, out Vector3 spot, out float yaw)
        {
            // The outputs are zeroed first, so every false return hands back zeros.
            spot = Vector3.zero; yaw = 0f;
            if (!IsSeatedOnChair(p) || p.InBed()) return false;

            Vector3 me = p.transform.position;

            // Pieces are searched by distance.
            Piece best = null;
            float bestD = float.MaxValue;
            // Only piece layers are searched within TableRange, and trigger colliders are skipped.
            Collider[] all = Physics.OverlapSphere(me, TableRange.Value,
                LayerMask.GetMask("piece", "piece_nonsolid"));
            foreach (Collider col in all) {
                if (col == null || col.isTrigger) continue;
                Piece pc = col.GetComponentInParent<Piece>();
                if (pc == null || !IsTable(pc)) continue;
                // Height is flattened before comparing, so a table top 0.8 m above the player and
                // 1 m away scores a distance of 1 m, the same as one at hip height.
                Vector3 cp = col.ClosestPoint(me); cp.y = me.y;
                float d = (cp - me).sqrMagnitude;
                if (d < bestD) { bestD = d; best = pc; }
            }
            if (best == null) return false;

            var cs = new List<Collider>();
            best.GetComponentsInChildren<Collider>(false, cs);
            // Keeps only enabled, solid colliders whose nearest Piece is this table, so colliders
            // of nested pieces are left out.
            cs.RemoveAll(col => !col.enabled || col.isTrigger || col.GetComponentInParent<Piece>() != best);
            if (cs.Count == 0) return false;

            // Combined bounds of the table; the edge nearest the player points toward the center.
            Bounds b = cs[0].bounds;
            // The colliders' world-axis bounds are merged into one box covering the whole table.
            for (int i = 1; i < cs.Count; i++) b.Encapsulate(cs[i].bounds);

            // The edge point is the box point nearest the player at the box's center height. The
            // direction from the edge to the center is then the inward direction.
            Vector3 edge    = b.ClosestPoint(new Vector3(me.x, b.center.y, me.z));
            Vector3 toCenter = b.center - edge; toCenter.y = 0f;
            Vector3 dir     = toCenter.normalized;

            // First choice: just inside the near edge.
            // It is not aligned with the exact XZ bounds: it is moved toward supporting geometry.
            Vector3 nearSpot = edge + dir * Mathf.Min(TableInset.Value, toCenter.magnitude);
            if (!FindTableSurface(cs, b, nearSpot, out spot)) return false;

            // For a true in-and-out swing use an exact inset while keeping the same fallback.
            if (AnimateTransfer.Value && TableInset.Value > 0.18f &&
                FindTableSurface(cs, b, edge + dir * Mathf.Min(0.18f, toCenter.magnitude), out Vector3 shortSpot) &&
                Mathf.Abs(shortSpot.y - spot.y) <= TableHeightTolerance) {
                Vector3 d1 = spot - me, d0 = shortSpot - me;
                d1.y = d0.y = 0f;
                // The short spot replaces the main one only when the main spot is over 0.72 m away
                // horizontally and the short one is nearer. For example, a main spot 0.9 m away
                // (0.81 > 0.518) and a short one 0.6 m away selects the short one.
                if (d1.sqrMagnitude > 0.72f * 0.72f && d0.sqrMagnitude < d1.sqrMagnitude) spot = shortSpot;
            }

            Vector3 face = me - spot; face.y = 0f;
            // The yaw turns the helmet toward the player. If the player stands within 1 cm
            // horizontally, the yaw is 0.
            yaw = face.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(face).eulerAngles.y : 0f;
            return true;
        }
        /// <summary>
        /// Tries the given point first, then rings at 0.2, 0.4 and 0.6 m, axis probes before
        /// diagonals. That is at most 25 probes, and the first supported hit wins.
        /// </summary>
        private static bool FindTableSurface(List<Collider> colliders, Bounds bounds, Vector3 near, out Vector3 spot)
        {
            if (TryTableSurface(colliders, bounds, near, out spot)) return true;
            // Many tables' top surface is shifted toward the edge by the legs and frame. Search in
            // outward rings, but always choose a point with support near the floor around its top.
            for (int ring = 1; ring <= TableSearchRings; ring++) {
                float dist = ring * TableSearchStep;
                foreach (Vector3 d in TableSupportDirections)
                    if (TryTableSurface(colliders, bounds, near + d * dist, out spot)) return true;
                foreach (Vector3 d in TableDiagonalDirections)
                    if (TryTableSurface(colliders, bounds, near + d * dist, out spot)) return true;
            }
            return false;
        }

        private static bool TryTableSurface(List<Collider> colliders, Bounds bounds, Vector3 point, out Vector3 spot)
        {
            spot = Vector3.zero;
            // The ray starts 0.1 m above the table's top and may travel the table height plus 0.2
            // m, so it can reach the lowest surface of the box.
            Vector3 from = new Vector3(point.x, bounds.max.y + 0.1f, point.z);
            Ray ray = new Ray(from, Vector3.down);
            float best = bounds.size.y + TableSearchStep;
            bool found = false;
            foreach (Collider col in colliders) {
                if (col.Raycast(ray, out RaycastHit hit, best) &&
                    hit.normal.y >= TableMinUpNormal && HasTableSupport(colliders, hit.point)) {
                    // Shrinking best to each hit distance means later colliders must hit higher
                    // up, so the topmost valid surface wins.
                    spot = hit.point; best = hit.distance; found = true;
                }
            }
            return found;
        }

        private static bool HasTableSupport(List<Collider> colliders, Vector3 point)
        {
            // All four probes, each 9 cm out along a world axis and cast from 3 cm above down to 3
            // cm below, must find an upward surface. One miss rejects the point, which keeps the
            // helmet off narrow rims and edges.
            foreach (Vector3 d in TableSupportDirections) {
                Vector3 from = point + d * TableSupportRadius + Vector3.up * TableHeightTolerance;
                Ray ray = new Ray(from, Vector3.down);
                bool support = false;
                foreach (Collider col in colliders) {
                    if (col.Raycast(ray, out RaycastHit hit, 0.06f) && hit.normal.y >= TableMinUpNormal) {
                        support = true;
                        break;
                    }
                }
                if (!support) return false;
            }
            return true;
        }

        /// <summary>Does the name look like a table; not on the exclude list?</summary>
        private static bool IsTable(Piece pc)
        {
            // The lower-cased prefab name must contain "table" and none of the non-empty exclude
            // entries. Blank entries from stray commas are ignored.
            string n = Utils.GetPrefabName(pc.gameObject).ToLowerInvariant();
            if (!n.Contains("table")) return false;
            foreach (string e in TableExclude.Value.Split(',')) {
                string ex = e.Trim().ToLowerInvariant();
                if (ex.Length > 0 && n.Contains(ex)) return false;
            }
            return true;
        }

        /// <summary>The spawned helmet object of a VisEquipment.</summary>
        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetInst =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
        /// <summary>
        /// Zeroing this hash in Before makes the equipment treat the helmet as changed and rebuild
        /// it.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");

        /// <summary>
        /// The equipped helmet's hash, used by IsHood to look up the item prefab.
        /// </summary>
        internal static readonly AccessTools.FieldRef<VisEquipment, int> HelmetItem =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_helmetItem");

        /// <summary>
        /// Reads the published helmet mode before the equipment visuals update and prepares
        /// the holder. Returns -1 when the equipment is not a loaded player.
        /// </summary>
        internal static int Before(VisEquipment ve)
        {
            // Returns -1 for non-players, armor stands and players whose ZDO is not available yet.
            // After treats -1 like Head.
            if (!ve.m_isPlayer || ve.m_isArmorStand) return -1;
            ZNetView nv = NView.Invoke(ve);
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null) return -1;                      // node is still loading

            int mode = zdo.GetInt(KeyMode, Head);
            // Only add a holder once the helmet leaves the head.
            HelmetHolder holder = ve.GetComponent<HelmetHolder>();
            // A holder is added only once the mode first leaves the head. A player who keeps the
            // helmet on never gets one.
            if (holder == null) {
                if (mode == Head) return Head;
                holder = ve.gameObject.AddComponent<HelmetHolder>();
            }
            Vector3 spot = zdo.GetVec3(KeySpot, Vector3.zero);
            float yaw    = zdo.GetFloat(KeyYaw, 0f);
            long transferTicks = AnimateTransfer.Value ? zdo.GetLong(KeyTransfer, 0L) : 0L;
            if (transferTicks != 0L) {
                int from = zdo.GetInt(KeyTransferFrom, Head);
                // The animation's table end is the current spot when heading to a table, and
                // otherwise the spot saved when leaving one.
                Vector3 tableSpot = mode == Table ? spot : zdo.GetVec3(KeyTransferSpot, Vector3.zero);
                mode = holder.ObserveTransfer(ve, transferTicks, from, mode, tableSpot);
                // While the animation still shows the old table, the saved spot and yaw are used
                // instead of the new values.
                if (mode == Table && from == Table) { spot = tableSpot; yaw = zdo.GetFloat(KeyTransferYaw, 0f); }
            } else holder.StopTransfer();
            // The holder is reset and the helmet rebuilt only when the shown mode changes, or when
            // the table spot moves by more than 5 cm.
            if (mode != holder.Mode || (mode == Table && (spot - holder.Spot).sqrMagnitude > 0.0025f)) {
                holder.Mode = mode; holder.Spot = spot; holder.Yaw = yaw; holder.Forget();
                // Reset the hash so the helmet visual is rebuilt.
                HelmetHash.Invoke(ve) = 0;
            }
            // Off the head, hair and beard are shown.
            if (mode != Head) {
                // Both hide settings are set to Default for every non-head mode.
                HideHair.Invoke(ve)  = ItemDrop.ItemData.HelmetHairType.Default;
                HideBeard.Invoke(ve) = ItemDrop.ItemData.HelmetHairType.Default;
            }
            return mode;
        }

        /// <summary>
        /// Hands a newly spawned helmet object to the holder when the helmet is off the head.
        /// </summary>
        internal static void After(VisEquipment ve, int mode)
        {
            // Skips head mode and -1.
            if (mode <= Head) return;
            GameObject h = HelmetInst.Invoke(ve);
            HelmetHolder holder = ve.GetComponent<HelmetHolder>();
            // Take runs only for a helmet object the holder does not already have, so repeated
            // updates do not take it twice.
            if (h == null || holder == null || holder.Source == h) return;
            holder.Take(ve, h);
        }

        /// <summary>Is this item on the Hoods list? Hoods are not hung on the belt.</summary>
        internal static bool IsHood(VisEquipment ve)
        {
            // The prefab is looked up from the helmet item hash. Names are compared trimmed and
            // ignoring case.
            GameObject proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(HelmetItem.Invoke(ve)) : null;
            if (proto == null) return false;
            foreach (string n in Hoods.Value.Split(',')) {
                if (string.Equals(n.Trim(), proto.name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>"0.15,0.1,-0.3" into a vector. If it cannot be parsed, the given value is kept.</summary>
        internal static Vector3 Vec(string s, Vector3 fallback)
        {
            // Exactly three parts are required, parsed with invariant culture so "." is the
            // decimal mark in every locale. "0,0,90" gives (0, 0, 90), while "1,2" or any bad
            // number returns the whole fallback.
            string[] p = s.Split(',');
            if (p.Length != 3) return fallback;
            float[] f = new float[3];
            for (int i = 0; i < 3; i++) {
                if (!float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return fallback;
            }
            return new Vector3(f[0], f[1], f[2]);
        }

        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> NView = AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<VisEquipment, ItemDrop.ItemData.HelmetHairType> HideHair = AccessTools.FieldRefAccess<VisEquipment, ItemDrop.ItemData.HelmetHairType>("m_helmetHideHair");
        private static readonly AccessTools.FieldRef<VisEquipment, ItemDrop.ItemData.HelmetHairType> HideBeard = AccessTools.FieldRefAccess<VisEquipment, ItemDrop.ItemData.HelmetHairType>("m_helmetHideBeard");
        /// <summary>
        /// The attach point IsSeatedOnChair checks for a parent Chair.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Transform> AttachPoint = AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");
    }
}
