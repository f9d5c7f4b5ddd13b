/*
 * Shows a spare helmet on the belt or on a table, and animates the right arm while it moves
 * between head, belt and table. Harmony hooks route the game's calls: the equipment visual update
 * is wrapped so HelmetToggle.Before hands an int state to HelmetToggle.After, the local player's
 * Update drives HelmetToggle.Tick, and damage received by the local player goes to
 * HelmetToggle.Hit. HelmetHolder.Take must receive the game's helmet instance before anything is
 * placed. ObserveTransfer starts a HelmetTransfer once per start tick. Each frame, Update undoes
 * the arm rotations written in the previous frame, and LateUpdate re-places the model and lets the
 * transfer carry it and write new rotations.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HelmetToggleMod
{
    // Shows the helmet in one of two places:
    //   Belt  - posed in the hips' space with the user's offset, angles and scale.
    //   Table - placed on the table spot so that its bounds rest on it.
    // Skinned models or hoods get a copy with their own bones, or are only hidden when no copy can be made.
    [DefaultExecutionOrder(50)]
    public class HelmetHolder : MonoBehaviour
    {
        /// <summary>
        /// Zero means this holder shows nothing: LateUpdate then drops any copy, places nothing and
        /// only lets the arm finish reaching for the head.
        /// </summary>
        public int Mode; // 1 = belt, 2 = table
        internal Vector3 Spot; // table helmet position
        internal float Yaw; // furniture yaw
        internal GameObject Source; // the game's helmet instance
        /// <summary>
        /// Null stops all placement until the next Take, which is also what happens after a
        /// placement exception.
        /// </summary>
        private GameObject Inst; // what is shown - the source or our copy
        private GameObject _baked; // our copy
        /// <summary>
        /// _rel feeds both the table rotation and the belt angles, so changing how it is measured
        /// moves the helmet in both modes.
        /// </summary>
        private Quaternion _rel, _hipsRel; // model in the body's bind frame, hips in the body's bind frame
        private Transform _hips;
        private bool _skinned, _hasHipBind;
        private Vector3 _scale;
        /// <summary>
        /// The table offset is cached until the table rotation changes. Forget clears it so a new
        /// model is measured again.
        /// </summary>
        private bool _tableFixed;
        private Vector3 _tableFix; // offset that puts the model's bounds on the spot
        private Quaternion _tableRot;
        private HelmetTransfer _transfer;
        /// <summary>
        /// Start tick of the last exchange seen; a different value restarts the animation.
        /// </summary>
        private long _lastTransfer;

        public GameObject Baked { get { return _baked; } }
        internal void StopTransfer() { if (_transfer != null) _transfer.Stop(); }

        // Follows one exchange through its whole animation.
        internal int ObserveTransfer(VisEquipment equipment, long started, int fromMode, int targetMode, Vector3 tableSpot)
        {
            // Repeated calls with the same start tick only query the running transfer. A new tick
            // creates the HelmetTransfer once and reuses it after that.
            if (started != _lastTransfer)
            {
                _lastTransfer = started;
                if (_transfer == null) _transfer = new HelmetTransfer();
                _transfer.Begin(equipment, started, fromMode, targetMode, tableSpot);
            }
            // Returns the mode to draw, which can lag the real mode while the arm is still
            // reaching.
            return _transfer.VisualMode(targetMode);
        }

        // Clears the state and drops our copy.
        internal void Forget()
        {
            // Resetting the flag forces the next table placement to measure the bounds again.
            _tableFixed = false;
            Source = null; Inst = null;
            DropBaked();
        }

        private void DropBaked()
        {
            // Destroying the holder also removes the bones Bake created under it.
            if (_baked == null) return;
            UnityEngine.Object.Destroy(_baked);
            _baked = null;
        }

        internal void Take(VisEquipment ve, GameObject inst)
        {
            // Forget runs first, so the previous copy is destroyed before a new one can be made.
            Forget();
            Source = inst; Inst = inst;
            bool hood = HelmetToggle.IsHood(ve);
            // True when the instance is not parented directly to the helmet joint. The log's
            // "jointed" flag is the inverse of this value.
            _skinned = inst.transform.parent != ve.m_helmet;
            bool skinned = inst.GetComponentsInChildren<SkinnedMeshRenderer>().Length != 0;
            Log.Info("Helmet setup: " + inst.name + " mode=" + Mode + " jointed=" + !_skinned
                + " skinned=" + skinned + " hood=" + hood + " renderers=" + inst.GetComponentsInChildren<Renderer>().Length);
            // Hoods are never copied, only hidden. Models that are skinned or not parented to the
            // joint get a copy built under the helmet joint.
            if (hood || _skinned || skinned)
            {
                _baked = hood || ve.m_helmet == null ? null : Bake(inst, ve.m_helmet);
                // The game's own renderers are hidden in every case of this branch. Bounds skips
                // disabled renderers, so later measurements see only the copy.
                foreach (Renderer r in inst.GetComponentsInChildren<Renderer>()) r.enabled = false;
                // Setting _skinned to true makes LateUpdate skip placement entirely.
                if (_baked == null) { _skinned = true; Log.Info("Helmet: no copy, only hidden"); return; }
                else
                {
                    Bounds b;
                    if (Bounds(_baked, out b))
                        Log.Info("Helmet copy: " + _baked.GetComponentsInChildren<SkinnedMeshRenderer>().Length + " parts, size "
                            + b.size.ToString("0.00") + ", distance from joint " + (b.center - ve.m_helmet.position).magnitude.ToString("0.00") + " m");
                    // From here on the copy is handled like a jointed model.
                    _skinned = false; Inst = _baked;
                }
            }

            Transform t = Inst.transform;
            // Relative to the body's bind pose, or to this holder when there is none.
            Quaternion rel;
            // Falls back to the rotation relative to this holder when no bound ancestor with a
            // bindpose is found.
            _rel = BindRot(ve, t, out rel) ? rel : Quaternion.Inverse(transform.rotation) * t.rotation;
            // The world scale is captured once; SetScale divides by the parent's scale so the size
            // survives reparenting.
            _scale = t.lossyScale;
            // The hips are looked up once and kept across later calls to Take.
            if (_hips == null) _hips = FindHips(ve);
            _hasHipBind = _hips != null && BindRot(ve, _hips, out _hipsRel);
            // Belt: hips space, shared by the game's meshes and the copy.
            t.SetParent(Mode == HelmetToggle.Belt && _hasHipBind ? _hips : transform, true);
            // Placed right away so the first frame is already correct.
            Place();
        }

        private void Update()
        {
            // Runs before the frame's animation, so the overlays from the last frame are undone.
            // RotationOverlay only restores a bone that the animation has not already rewritten.
            if (_transfer != null) _transfer.RestoreArm();
        }

        // Re-places the shown model every frame and lets a running transfer carry it. A stale copy goes away.
        private void LateUpdate()
        {
            if (Mode == HelmetToggle.Head && _transfer != null && _transfer.IsReaching) _transfer.Reach();
            // The copy is discarded when the game's instance is gone or the helmet leaves the belt
            // and table.
            if (_baked != null && (Source == null || Mode == HelmetToggle.Head)) { Forget(); return; }
            if (Inst == null || _skinned || Mode == HelmetToggle.Head) return;
            try
            {
                // Place must run before Carry: Carry reads the resting position Place just wrote
                // as the end point of the movement.
                Place();
                if (_transfer != null)
                {
                    // The belt pose is only needed as the start point when the helmet goes from
                    // the belt to the table.
                    Pose belt = _transfer.StartsOnBeltAndEndsOnTable ? BeltPose() : default(Pose);
                    _transfer.Carry(Inst.transform, belt);
                }
            }
            catch (Exception e) { Log.Warn("Helmet placement error: " + e.Message); Inst = null; }
        }

        private void Place()
        {
            Transform t = Inst.transform;
            if (Mode == HelmetToggle.Belt)
            {
                // The belt uses the configured scale factor; the table always uses 1.
                SetScale(t, HelmetToggle.BeltScale.Value);
                Pose belt = BeltPose();
                t.SetPositionAndRotation(belt.position, belt.rotation);
                return;
            }
            SetScale(t, 1f);
            // The rotation is applied in this order: furniture yaw, then the user's table angles,
            // then the model's bind-relative rotation.
            Quaternion r = Quaternion.Euler(0f, Yaw, 0f) * Quaternion.Euler(HelmetToggle.TableAnglesV) * _rel;
            // Renderer bounds are world-aligned boxes that change with rotation, so they are
            // measured again only when the rotation changes.
            if (!_tableFixed || r != _tableRot)
            {
                // The model is placed at the spot after SetScale, so it is measured at its final
                // size relative to the spot. Example: spot (0, 1, 0), bounds centre (0.02, 1.1,
                // 0), bottom 0.95 gives a fix of (-0.02, 0.055, 0).
                t.rotation = r; t.position = Spot;
                _tableFix = Vector3.zero;
                Bounds b;
                // With no enabled renderer the fix stays zero and the model's origin sits on the
                // spot.
                if (Bounds(Inst, out b)) _tableFix = new Vector3(Spot.x - b.center.x, Spot.y - b.min.y + 0.005f, Spot.z - b.center.z);
                _tableRot = r;
                _tableFixed = true;
            }
            t.rotation = r;
            t.position = Spot + _tableFix;
        }

        // The user's belt adjustment, expressed in the hips' space, or in the body's when there is no hip bind.
        private Pose BeltPose()
        {
            // With a hip bind, the offset and angles are read in the body's bind frame.
            Vector3 offset = HelmetToggle.BeltOffsetV;
            Quaternion angles = HelmetToggle.BeltAnglesQ * _rel;
            if (_hasHipBind && _hips != null)
            {
                // The inverse bind turns bind-frame values into the hips' local frame.
                Quaternion inverseBind = Quaternion.Inverse(_hipsRel);
                float hipsScale = _hips.lossyScale.x;
                // The offset is divided by the hips' scale so it stays in metres after
                // TransformPoint. Example: scale 0.01 and offset 0.2 give a local 20, which lands
                // 0.2 m away. Near-zero scales use 1 instead.
                return new Pose(_hips.TransformPoint(inverseBind * offset / (Mathf.Abs(hipsScale) > 0.00001f ? hipsScale : 1f)), _hips.rotation * inverseBind * angles);
            }
            // Without a hip bind, the reference is the hips' position, or a point one unit above
            // this holder, and the offset turns with the holder.
            Vector3 bodyReference = _hips != null ? _hips.position : transform.position + Vector3.up;
            return new Pose(bodyReference + transform.rotation * offset, transform.rotation * angles);
        }

        private void SetScale(Transform t, float k)
        {
            // Example: captured scale 1, parent scale 0.5 and k 0.8 give a local scale of 1.6, so
            // the world size is 0.8. Rotation and skew of the parent are ignored.
            Vector3 p = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(_scale.x / p.x, _scale.y / p.y, _scale.z / p.z) * k;
        }

        // Rotation relative to the body's bindpose, taken from the nearest bound ancestor.
        private static bool BindRot(VisEquipment ve, Transform t, out Quaternion rel)
        {
            rel = Quaternion.identity;
            SkinnedMeshRenderer body = ve.m_bodyModel;
            // Returns false when the body renderer, its mesh, its bones or its bindposes are
            // missing.
            if (body == null || body.sharedMesh == null) return false;
            Transform[] bones = body.bones;
            Matrix4x4[] bind = body.sharedMesh.bindposes;
            if (bones == null || bind == null) return false;
            // Walks from t upward, t included, and stops before the equipment root. The first
            // ancestor that is a body bone with a bindpose wins.
            for (Transform j = t; j != null && j != ve.transform; j = j.parent)
            {
                int i = Array.IndexOf(bones, j);
                if (i < 0 || i >= bind.Length) continue;
                // Inverting the bindpose gives the bone's bind rotation in mesh space. Adding the
                // body renderer's rotation expresses it in the equipment's frame.
                Quaternion bindRot = Quaternion.Inverse(ve.transform.rotation) * body.transform.rotation * bind[i].inverse.rotation;
                // Combined with t's rotation relative to that bone, this gives t's orientation as
                // it would sit in the bind pose.
                rel = bindRot * (Quaternion.Inverse(j.rotation) * t.rotation);
                return true;
            }
            return false;
        }

        // Copy of the whole model with its own bones, copied in the same order, with the joint's scale
        // compensated; null if nothing could be copied.
        private static GameObject Bake(GameObject inst, Transform joint)
        {
            if (inst.GetComponentsInChildren<SkinnedMeshRenderer>().Length == 0) return null;
            var holder = new GameObject("HelmetToggle_Copy");
            // Passing false sets an identity local pose, so the holder follows the joint exactly.
            holder.transform.SetParent(joint, false);
            holder.layer = inst.layer;
            // The copy starts at the source's world pose and keeps it through the reparenting
            // below.
            GameObject copy = UnityEngine.Object.Instantiate(inst, inst.transform.position, inst.transform.rotation);
            copy.transform.SetParent(holder.transform, true);
            // Cloth components are removed from the copy, so only the bones written below drive
            // its mesh.
            foreach (Cloth c in copy.GetComponentsInChildren<Cloth>(true)) UnityEngine.Object.Destroy(c);
            // The holder's world scale, divided out below so each new bone keeps its source's
            // world scale.
            Vector3 holderScale = holder.transform.lossyScale;
            int count = 0;
            SkinnedMeshRenderer[] srcRenderers = inst.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer[] cpyRenderers = copy.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Pairs renderers by index; the clone has the same hierarchy, so both lists come back
            // in the same order.
            for (int k = 0; k < cpyRenderers.Length && k < srcRenderers.Length; k++)
            {
                SkinnedMeshRenderer copyRenderer = cpyRenderers[k];
                Transform[] old = srcRenderers[k].bones;
                if (old == null || old.Length == 0) continue;
                var mapped = new Transform[old.Length];
                // Each source bone becomes a flat child of the holder, frozen at the bone's
                // current world pose. The copy therefore keeps this pose and moves only with the
                // joint. Null bones leave null slots.
                for (int i = 0; i < old.Length; i++)
                {
                    if (old[i] == null) continue;
                    Transform n = new GameObject(old[i].name).transform;
                    n.SetParent(holder.transform, false);
                    n.SetPositionAndRotation(old[i].position, old[i].rotation);
                    Vector3 s = old[i].lossyScale;
                    n.localScale = new Vector3(s.x / holderScale.x, s.y / holderScale.y, s.z / holderScale.z);
                    mapped[i] = n;
                }
                // The root bone maps to its own copy when it is among the bones, and to the holder
                // otherwise.
                int rootIndex = srcRenderers[k].rootBone != null ? Array.IndexOf(old, srcRenderers[k].rootBone) : -1;
                copyRenderer.bones = mapped;
                copyRenderer.rootBone = rootIndex >= 0 && mapped[rootIndex] != null ? mapped[rootIndex] : holder.transform;
                // Updating when offscreen keeps the renderer's bounds current, and Bounds reads
                // them.
                copyRenderer.updateWhenOffscreen = true;
                copyRenderer.enabled = true;
                count++;
            }
            // When no renderer had bones, the whole holder, copy included, is destroyed.
            if (count == 0) { UnityEngine.Object.Destroy(holder); return null; }
            return holder;
        }

        /// <summary>
        /// Disabling the holder ends the animation and restores the arm.
        /// </summary>
        private void OnDisable() { if (_transfer != null) _transfer.Stop(); }
        private void OnDestroy() { DropBaked(); }

        private static bool Bounds(GameObject go, out Bounds b)
        {
            b = default(Bounds); bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Disabled renderers are skipped, such as the hidden original, and so are particle
                // renderers. Returns false when nothing is left.
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return any;
        }

        // The body's root bone when it is the hips, else a joint named "Hips", else the root bone.
        private static Transform FindHips(VisEquipment ve)
        {
            // The root bone is used only when its name contains "Hips", in any case. Otherwise the
            // first transform named exactly "Hips" is used, and the root bone is the last
            // fallback.
            if (ve.m_bodyModel != null && ve.m_bodyModel.rootBone != null
                && ve.m_bodyModel.rootBone.name.IndexOf("Hips", StringComparison.OrdinalIgnoreCase) >= 0)
                return ve.m_bodyModel.rootBone;
            Transform[] all = ve.GetComponentsInChildren<Transform>();
            foreach (Transform x in all)
                if (x.name == "Hips") return x;
            return ve.m_bodyModel != null ? ve.m_bodyModel.rootBone : null;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class HelmetVisPatch
    {
        static void Prefix(VisEquipment __instance, out int __state)
        {
            // Harmony hands __state from this prefix to the postfix of the same call; -1 reaches
            // After when Before throws.
            __state = -1;
            try { __state = HelmetToggle.Before(__instance); }
            catch (Exception e) { Log.Warn("Helmet visual (before): " + e.Message); }
        }
        static void Postfix(VisEquipment __instance, int __state)
        {
            try { HelmetToggle.After(__instance, __state); }
            catch (Exception e) { Log.Warn("Helmet visual (after): " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class HelmetTickPatch
    {
        static void Postfix(Player __instance)
        {
            // Only the local player ticks.
            if (__instance != Player.m_localPlayer) return;
            try { HelmetToggle.Tick(__instance); }
            catch (Exception e) { Log.Warn("Helmet toggle: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class HelmetHitPatch
    {
        static void Postfix(Character __instance, object[] __args)
        {
            // The second argument is taken as the HitData; a missing or different argument ends
            // the call.
            HitData hit = __args != null && __args.Length > 1 ? __args[1] as HitData : null;
            if (__instance != Player.m_localPlayer || hit == null) return;
            try { HelmetToggle.Hit(hit); }
            catch (Exception e) { Log.Warn("Helmet hit: " + e.Message); }
        }
    }

    // Animates the right arm while the helmet moves between head, belt and table: a two-bone reach
    // written as rotation overlays that are undone before the next frame's animation.
    internal sealed class HelmetTransfer
    {
        /// <summary>
        /// Timeline in seconds: the reach ends at 0.25, the helmet is on display by 0.49, lowering
        /// runs from 0.56 to 0.9, and the arm is released by 1.09.
        /// </summary>
        private const float ReachEnd = 0.25f;
        private const float DisplayAt = 0.49f;
        private const float LowerAt = 0.56f;
        private const float SetDownAt = 0.9f;
        private const float Duration = 1.09f;
        /// <summary>
        /// These field accessors read private hand items and the right-hand visual from the game's
        /// types.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemVisual = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private VisEquipment _equipment;
        private Player _player;
        private Transform _rig, _spine, _upper, _forearm, _hand;
        /// <summary>
        /// Start time in the game's time ticks, ten million per second.
        /// </summary>
        private long _started; // ticks at the start; zero when idle
        private int _helmet; // which helmet began it: the movement ends if another one is equipped meanwhile
        private int _fromMode, _targetMode; // which exchange this is
        private Vector3 _tableSpot; // the furniture position the lean points at
        private Quaternion _pickupRotation;
        internal static bool CanMoveArm(Player player, bool seated)
        {
            // The arm is left alone while anything is held, during combat actions, dodging,
            // running, swimming, teleporting or staggering. Emotes block it only when the player
            // is not seated.
            if (player == null || RightItem(player) != null || LeftItem(player) != null || player.IsDead()
                || player.InAttack() || player.IsBlocking() || player.IsDrawingBow() || player.InDodge()
                || !seated && player.InEmote() || player.IsStaggering() || player.IsRunning()
                || player.IsSwimming() || player.IsTeleporting()) return false;
            return true;
        }
        /// <summary>
        /// These are mutable structs kept in fields, so Apply and Restore act on the stored value.
        /// Copying them into locals or making them readonly would lose the restore data.
        /// </summary>
        private RotationOverlay _spineOverlay, _upperOverlay, _forearmOverlay;

        internal void Begin(VisEquipment equipment, long started, int fromMode, int targetMode, Vector3 tableSpot)
        {
            // Stop first restores the arm from any earlier exchange and leaves _started at zero
            // until every check below passes.
            Stop();
            _equipment = equipment;
            _player = equipment.GetComponentInParent<Player>(true);
            Transform rig = equipment.m_bodyModel != null ? equipment.m_bodyModel.rootBone : null;
            if (rig == null) rig = equipment.transform;
            // The bone lookup is cached per rig and repeated only when the rig changes or no hand
            // was found. Where a name repeats, the last match wins.
            if (rig != _rig || _hand == null)
            {
                _rig = rig;
                _spine = _upper = _forearm = _hand = null;
                if (rig != null)
                    foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                        if (t.name == "Spine1") _spine = t;
                        else if (t.name == "RightArm") _upper = t;
                        else if (t.name == "RightForeArm") _forearm = t;
                        else if (t.name == "RightHand") _hand = t;
            }
            // Requires the chain hand, forearm, upper arm. Returning here leaves the transfer
            // idle.
            if (_player == null || _upper == null || _forearm == null || _hand == null
                || !_hand.IsChildOf(_forearm) || !_forearm.IsChildOf(_upper) || equipment.m_helmet == null) return;
            _fromMode = fromMode; _targetMode = targetMode; _tableSpot = tableSpot;
            // Table exchanges are skipped when the shoulder is farther from the spot than max(1.2,
            // TableRange); a range of 1.0 gives 1.2 m.
            if (TouchesTable && Vector3.Distance(_upper.position, tableSpot) > Mathf.Max(1.2f, HelmetToggle.TableRange.Value)) return;
            // The helmet is recorded so that equipping another one ends the movement in
            // TryGetTime.
            _helmet = HelmetToggle.HelmetItem(equipment);
            GameObject shown = HelmetToggle.HelmetInst(equipment);
            Transform hold = equipment.m_helmet;
            // Uses the shown model's rotation when it hangs directly on the joint, and the joint's
            // rotation otherwise. It is stored relative to the player so it turns with the body.
            Quaternion heldRotation = shown != null && shown.transform.parent == hold ? shown.transform.rotation : hold.rotation;
            _pickupRotation = Quaternion.Inverse(_player.transform.rotation) * heldRotation;
            _started = started;
        }

        internal bool StartsOnBeltAndEndsOnTable { get { return _started != 0 && _fromMode == HelmetToggle.Belt && _targetMode == HelmetToggle.Table; } }
        private bool TouchesTable { get { return _fromMode == HelmetToggle.Table || _targetMode == HelmetToggle.Table; } }

        internal bool IsReaching { get { float time; return TryGetTime(out time) && time < ReachEnd; } }

        // While the arm is still reaching, the helmet keeps showing where it comes from.
        internal int VisualMode(int actualMode)
        {
            // For moves to the head, time runs backward. From belt to head, the last 0.25 s shows
            // the helmet worn. From head to belt, the first 0.25 s still shows it worn.
            float time;
            if (!TryGetTime(out time)) return actualMode;
            if (_targetMode == HelmetToggle.Head)
                return time < ReachEnd ? HelmetToggle.Head : _fromMode;
            if (_fromMode == HelmetToggle.Head && time < ReachEnd) return HelmetToggle.Head;
            return actualMode;
        }

        // Aims the hand at the worn helmet.
        internal void Reach()
        {
            float time;
            if (!TryGetTime(out time)) return;
            // The overlays are undone before rewriting; Apply on a bone that still holds an
            // overlay would record the changed rotation as the original.
            RestoreArm();
            // The arm's weight rises from 0 to 1 over the reach phase, toward the grip point
            // beside the worn helmet.
            AimArm(_equipment.m_helmet.position + GripOffset, Smooth(0f, ReachEnd, time));
        }

        // The helmet is carried by the right hand, oriented the way it was picked up, shown in front of
        // the body and then lowered to its place.
        internal void Carry(Transform helmet, Pose belt)
        {
            float time;
            if (!TryGetTime(out time)) return;
            bool beltToTable = StartsOnBeltAndEndsOnTable;
            // During the reach phase the helmet stays put, unless it starts on the belt and must
            // follow the hand from there.
            if (!beltToTable && time < ReachEnd) return;
            RestoreArm();
            Transform body = _player.transform;
            Vector3 grip = GripOffset;
            // This is the resting pose Place wrote this frame: the end point of the path.
            Vector3 resting = helmet.position;
            // For moves that do not touch the table, a destination out of arm's reach ends the
            // animation.
            if (!TouchesTable && !CanReach(resting + grip)) { Stop(); return; }
            if (TouchesTable) LeanTowardTable(time);
            // The start point is the belt pose for a belt-to-table move, and the head joint with
            // the pickup rotation otherwise.
            Vector3 heldAt = beltToTable ? belt.position : _equipment.m_helmet.position;
            Quaternion heldRotation = beltToTable ? belt.rotation : body.rotation * _pickupRotation;
            if (time < ReachEnd)
            {
                AimArm(heldAt + grip, Smooth(0f, ReachEnd, time));
                helmet.SetPositionAndRotation(heldAt, heldRotation);
                return;
            }
            // The set weight is 0 before 0.56 and 1 after 0.9, so between 0.49 and 0.56 the helmet
            // stays on display.
            float set = Smooth(LowerAt, SetDownAt, time);
            // The display point is offset from the head joint in body space: 0.16 m right, 0.28 m
            // down and 0.21 m forward.
            Vector3 onDisplay = _equipment.m_helmet.position + body.TransformDirection(0.16f, -0.28f, 0.21f);
            Vector3 place = time < DisplayAt ? Vector3.Lerp(heldAt, onDisplay, Smooth(ReachEnd, DisplayAt, time))
                : Vector3.Lerp(onDisplay, resting, set);
            // The arm's weight falls from 1 to 0 between 0.9 and 1.09, handing the pose back to
            // the animation.
            AimArm(place + grip, 1f - Smooth(SetDownAt, Duration, time));
            // From 0.9 on the helmet stays at the pose Place gave it.
            if (time >= SetDownAt) return;
            // Pull toward the hand, rising over 0.25 to 0.34 and falling over 0.78 to 0.9.
            // Example: at 0.5 it is 1, and at 0.84 it is 0.5.
            float roll = Smooth(ReachEnd, 0.34f, time) * (1f - Smooth(0.78f, SetDownAt, time));
            Quaternion rotation = Quaternion.Slerp(heldRotation, helmet.rotation, set);
            // The hand's position minus the grip is where the helmet must sit for its grip point
            // to meet the hand.
            helmet.SetPositionAndRotation(Vector3.Lerp(place, _hand.position - grip, roll), rotation);
        }

        private void LeanTowardTable(float time)
        {
            // Leans only when seated on a chair and a spine bone was found.
            if (_spine == null || !HelmetToggle.IsSeatedOnChair(_player)) return;
            Vector3 flat = Vector3.ProjectOnPlane(_tableSpot - _spine.position, Vector3.up);
            // Skipped when the table is within 0.1 m horizontally, where no direction can be
            // taken.
            if (flat.sqrMagnitude < 0.01f) return;
            // The lean grows over 0.51 to 0.82 and fades with the arm release from 0.9 to 1.09.
            float weight = Smooth(0.51f, 0.82f, time) * (1f - Smooth(SetDownAt, Duration, time));
            Vector3 axis = Vector3.Cross(Vector3.up, flat.normalized);
            // Tilts the spine by up to 38 degrees about a horizontal axis across the direction to
            // the table.
            _spineOverlay.Apply(_spine, Vector3.up, Quaternion.AngleAxis(38f * weight, axis) * Vector3.up);
        }

        /// <summary>
        /// The grip sits in player space, 0.115 m to the right and 0.06 m above the helmet's
        /// origin.
        /// </summary>
        private Vector3 GripOffset { get { return _player.transform.TransformDirection(0.115f, 0.06f, 0f); } }

        // Shoulder to point within the arm's length with a little slack.
        private bool CanReach(Vector3 point)
        {
            // Example: an upper arm of 0.3 m and a forearm of 0.28 m allow 0.58 × 1.22 ≈ 0.71 m.
            float arm = Vector3.Distance(_upper.position, _forearm.position) + Vector3.Distance(_forearm.position, _hand.position);
            return Vector3.Distance(_upper.position, point) <= arm * 1.22f;
        }

        private bool TryGetTime(out float time)
        {
            time = 0f;
            if (_started == 0) return false;
            // Any failed condition ends the animation and restores the arm: transfers turned off,
            // bones lost, another helmet, an item in the right hand, or the arm being busy.
            if (ZNet.instance == null || !HelmetToggle.AnimateTransfer.Value || _equipment == null
                || _equipment.m_helmet == null || _hand == null || _upper == null || _forearm == null
                || HelmetToggle.HelmetItem(_equipment) != _helmet || RightItemVisual(_equipment) != null
                || !CanMoveArm(_player, HelmetToggle.IsSeatedOnChair(_player))) { Stop(); return false; }
            // Ticks are converted to seconds.
            double elapsed = (ZNet.instance.GetTime().Ticks - _started) / (double)TimeSpan.TicksPerSecond;
            // A start up to 0.2 s ahead of the game clock is tolerated and counted as zero.
            if (elapsed < -0.2 || elapsed >= Duration) { Stop(); return false; }
            float clock = Mathf.Max(0f, (float)elapsed);
            // Moves to the head play the same timeline backward.
            time = _targetMode == HelmetToggle.Head ? Duration - clock : clock;
            return true;
        }

        // Two-bone analytic IK: the upper arm turns the elbow onto the bend point, the forearm then turns
        // the wrist onto the target.
        private void AimArm(Vector3 target, float weight)
        {
            if (weight <= 0f) return;
            Vector3 shoulder = _upper.position, elbow = _forearm.position, wrist = _hand.position;
            // Lengths of the upper arm and forearm; bones shorter than 1 cm are left alone.
            float upperLength = Vector3.Distance(shoulder, elbow), forearmLength = Vector3.Distance(elbow, wrist);
            if (upperLength < 0.01f || forearmLength < 0.01f) return;
            // The weight moves the target between the current wrist and the goal.
            Vector3 toward = Vector3.Lerp(wrist, target, weight) - shoulder;
            if (toward.sqrMagnitude < 0.0001f) return;
            Vector3 dir = toward.normalized;
            // The distance is clamped so a triangle always exists between the two lengths and
            // their sum.
            float reach = Mathf.Clamp(toward.magnitude, Mathf.Abs(upperLength - forearmLength) + 0.001f, upperLength + forearmLength - 0.001f);
            // Law of cosines: along is how far the elbow projects along the shoulder-to-target
            // line, and across is its height off that line. Example: 0.3, 0.3 and a reach of 0.4
            // give 0.2 and about 0.224.
            float along = (upperLength * upperLength - forearmLength * forearmLength + reach * reach) / (2f * reach);
            float across = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            Vector3 currentSide = Vector3.ProjectOnPlane(elbow - shoulder, dir).normalized;
            Vector3 bodySide = Vector3.ProjectOnPlane(_player.transform.TransformDirection(1f, -0.6f, -0.1f), dir).normalized;
            // The bend turns from the elbow's current side toward a fixed body-space side (right,
            // down, slightly back). Player forward is used when that is degenerate.
            Vector3 side = Vector3.Lerp(currentSide, bodySide, weight);
            if (side.sqrMagnitude < 0.001f) side = Vector3.ProjectOnPlane(_player.transform.forward, dir);
            Vector3 bent = shoulder + dir * along + side.normalized * across;
            Vector3 held = shoulder + dir * reach;
            _upperOverlay.Apply(_upper, elbow - shoulder, bent - shoulder);
            // The hand's position is read again because rotating the upper arm has just moved it.
            _forearmOverlay.Apply(_forearm, _hand.position - _forearm.position, held - _forearm.position);
        }

        private static float Smooth(float start, float end, float time)
        {
            // Example: Smooth(0, 0.25, 0.125) is 0.5. It is 0 before the start and 1 after the
            // end.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, time));
        }

        /// <summary>
        /// Restores in the reverse of the order the overlays are written.
        /// </summary>
        internal void RestoreArm() { _forearmOverlay.Restore(); _upperOverlay.Restore(); _spineOverlay.Restore(); }
        internal void Stop()
        {
            // A zero start makes TryGetTime fail, so every later call does nothing.
            _started = 0;
            RestoreArm();
        }

        // A rotation written onto a bone; restored only if nothing else has changed the bone since.
        private struct RotationOverlay
        {
            private Transform _bone;
            private Quaternion _original;
            private Quaternion _written;

            public void Apply(Transform bone, Vector3 from, Vector3 to)
            {
                _bone = bone;
                _original = bone.localRotation;
                // The world-space turn from one direction to the other is applied before the
                // bone's current rotation.
                bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
                _written = bone.localRotation;
            }

            public void Restore()
            {
                // Restores only when the bone still holds the written rotation within 0.05
                // degrees, so a new animated pose is kept. Clearing the bone makes a second
                // Restore do nothing.
                if (_bone != null && Quaternion.Angle(_bone.localRotation, _written) < 0.05f)
                    _bone.localRotation = _original;
                _bone = null;
            }
        }
    }
}
