/*
 * Runs the HUD as one persistent rig object that owns one child object per part, positions the
 * parts from the settings in S, and feeds them a snapshot from HudData.Collect. Each LateUpdate
 * moves the rig after the head with a slerped lag, refreshes the snapshot every DataInterval, then
 * shows, places on the curved plane and refreshes each part on its own interval. ApplySettings
 * must run with built arrays before parts get sized; while PartOn is null only adjust mode shows
 * anything. In adjust mode, hand rays pick a part's band, and a trigger press starts a drag that
 * writes offsets and sizes straight into the S arrays.
 */
using BepInEx.Logging;
using FistVR;
using UnityEngine;

namespace Dravirix.H3UD
{
    internal class HudRig : MonoBehaviour
    {
        /// <summary>
        /// Single rig; Create returns it instead of building a second one.
        /// </summary>
        public static HudRig Instance;
        public HudSettings S;
        public bool Visible;
        public bool Editing;

        private readonly HudPart[] _parts = new HudPart[(int)PartId.Count];
        private HudSnapshot _snap;
        /// <summary>
        /// Smoothed head rotation that the rig follows; _hasLag marks whether it has been seeded
        /// yet.
        /// </summary>
        private Quaternion _lag = Quaternion.identity;
        private bool _hasLag;
        /// <summary>
        /// Unscaled time at which the next snapshot is due; zero forces a collect on the next
        /// LateUpdate.
        /// </summary>
        private float _nextData;
        private Transform _head;
        private float _nextHeadLookup;

        // move-mode raycast pointers, one per hand
        private readonly LineRenderer[] _lines = new LineRenderer[2];
        /// <summary>
        /// Drag state: _dragAxis holds the HitBand value of the grab (1 width, 2 height, 3 move),
        /// and the start values are captured at the press so every frame's change is measured from
        /// the grab, not accumulated.
        /// </summary>
        private FVRViveHand _dragHand;
        private PartId _dragPart;
        private int _dragAxis;
        private Vector3 _dragStartOffset;
        private Vector3 _dragStartHit;
        private Vector2 _dragStartDot;
        private int _dragStartW, _dragStartH;
        private bool _dragging;
        // trigger tracking is query based
        private static bool _triggerWasDown, _triggerEdge;

        public static HudRig Create()
        {
            // Instance is assigned only after Build, so the check sees a rig whose parts already
            // exist.
            if (Instance != null) return Instance;
            GameObject go = new GameObject("H3UD_Rig");
            // Keeps the rig and its part children across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            HudRig rig = go.AddComponent<HudRig>();
            rig.Build();
            Instance = rig;
            return rig;
        }

        private void Build()
        {
            AddPart<CompassPart>(PartId.Compass);
            AddPart<StatusPart>(PartId.Status);
            AddPart<ScorePart>(PartId.Score);
            AddPart<AmmoPart>(PartId.Ammo);
            AddPart<HealthPart>(PartId.Health);
            AddPart<ReloadPart>(PartId.Reload);
            // The rig starts inactive and stays hidden until ApplySettings or SetVisible sees
            // Enabled.
            gameObject.SetActive(false);
        }

        private void AddPart<T>(PartId id) where T : HudPart
        {
            GameObject go = new GameObject(id.ToString());
            go.transform.SetParent(transform, false);
            T part = go.AddComponent<T>();
            part.Id = id;
            part.BuildPart();
            // Slots no part is added for stay null, and every loop over _parts skips them.
            _parts[(int)id] = part;
        }

        public HudPart Part(PartId id)
        {
            int i = (int)id;
            // Out-of-range ids, including Count, give null rather than throwing.
            if (i < 0 || i >= _parts.Length) return null;
            return _parts[i];
        }

        public void ApplySettings(HudSettings s)
        {
            // Computed before S is replaced so it compares the old Enabled with the new one.
            bool wasOff = !S.Enabled && s.Enabled;
            // S is a struct, but its arrays are references, so the live drag writes below land in
            // the same arrays as the caller's copy.
            S = s;
            if (S.PartOn == null) return; // settings not built yet
            HudPalette.Apply(S.Text, S.Accent);
            HudPart.SetPlate(S.PlateAlpha, S.Background);
            for (int i = 0; i < _parts.Length; i++)
            {
                HudPart part = _parts[i];
                // Skipping size, curve and facing while editing keeps a live drag from being
                // overwritten by the stored values.
                if (part == null) continue;
                // parts are left alone while editing
                if (!Editing)
                {
                    // size 0 is unset
                    if (S.SizeW != null && i < S.SizeW.Length && S.SizeW[i] > 0 && S.SizeH[i] > 0)
                    {
                        part.SetSize(S.SizeW[i], S.SizeH[i]);
                    }
                    part.SetCurve(S.CurveRadius);
                    part.FacePlayer(S.DotSize, S.VanillaFont, S.OnTop, S.VanillaSize);
                }
            }
            if (S.Enabled && !gameObject.activeSelf) gameObject.SetActive(true);
            if (!S.Enabled && gameObject.activeSelf) gameObject.SetActive(false);
            // Re-enabling the HUD zeroes the data timer so the first shown frame has a fresh
            // snapshot instead of a stale one.
            if (wasOff && S.Enabled) _nextData = 0f;
        }

        public void SetVisible(bool visible)
        {
            Visible = visible;
            // Only Visible changes here; LateUpdate reads it per part, and the rig itself stays
            // active as long as Enabled.
            if (S.Enabled && !gameObject.activeSelf) gameObject.SetActive(true);
            if (!S.Enabled && gameObject.activeSelf) gameObject.SetActive(false);
        }

        // move mode: the parts stay up while you drag them, the lines show where the hands point
        public void SetEditing(bool on)
        {
            if (Editing == on) return;
            Editing = on;
            // Toggling mode always cancels a drag in progress without logging a placement.
            _dragging = false;
            if (!gameObject.activeSelf && S.Enabled) gameObject.SetActive(true);
            for (int i = 0; i < _parts.Length; i++)
            {
                HudPart p = _parts[i];
                if (p == null) continue;
                p.Editing = on;
                if (on) p.EditLabel = OffsetLabel(p.Id);
                // A zero NextRefresh makes every part redraw on the next frame with its edit
                // state.
                p.NextRefresh = 0f;
            }
            if (!on) HidePointers();
            H3udPlugin.Log.LogInfo(on
                ? "adjust mode on: right edge drags the width, top edge the height, the middle moves the panel"
                : "move mode off");
        }

        private string OffsetLabel(PartId id)
        {
            Vector3 o = OffsetOf(id);
            HudPart p = Part(id);
            // Example: offset (0.1, -0.05) on a 40x12 part reads "X 0.100  Y -0.050  40x12"; with
            // no part the size is left off.
            string size = p == null ? "" : "  " + p.WidthDots + "x" + p.HeightDots;
            return "X " + o.x.ToString("0.000") + "  Y " + o.y.ToString("0.000") + size;
        }

        // the part's current size in dots
        public void SizeOf(PartId id, out int w, out int h)
        {
            HudPart p = Part(id);
            w = p == null ? 0 : p.WidthDots;
            h = p == null ? 0 : p.HeightDots;
        }

        // 5 mm grid
        public static float Snap(float v) { return (float)System.Math.Round(v / 0.005, System.MidpointRounding.AwayFromZero) * 0.005f; }

        // the curve: plane pushed back by the sag, part facing the head, and the offset clamped
        // so an extreme bow does not push the part past the edge
        private void Curve(Vector3 o, out Vector3 pos, out float yawDeg)
        {
            // Radius 0.05 or less counts as flat: the offset is used as is with a plain 180 degree
            // yaw.
            yawDeg = 180f;
            pos = o;
            float r = S.CurveRadius;
            if (r <= 0.05f) return;
            // Example: radius 1 and x 1.5 clamps to 0.92 before sag and yaw are computed, so a
            // wide offset stays on the bow.
            float x = Mathf.Clamp(o.x, -r * 0.92f, r * 0.92f);
            float sag = HudMath.CurveSag(x, r);
            yawDeg = 180f + HudMath.CurveYawDeg(x, r);
            pos = new Vector3(x, o.y, o.z - sag);
        }

        public Vector3 OffsetOf(PartId id)
        {
            int i = (int)id;
            // Before the settings arrays exist every offset is the zero vector.
            if (S.OffX == null || i < 0 || i >= S.OffX.Length) return Vector3.zero;
            return new Vector3(S.OffX[i], S.OffY[i], S.OffZ[i]);
        }

        private void LateUpdate()
        {
            // A disabled HUD does no head tracking, data collection or part work.
            if (!S.Enabled) return;

            if (_head == null) _head = FindHead();
            // With neither a player head nor a main camera the frame is skipped entirely.
            if (_head == null) return;

            // rotation lag: the panel stays in front of you while you look around
            Quaternion target = _head.rotation;
            if (S.HorizonLock)
            {
                // heading only - no roll, no pitch
                Vector3 f = _head.forward;
                // The current lagged yaw goes in as a second input alongside the head's forward
                // vector.
                float heading = HudMath.HorizonHeading(f.x, f.y, f.z,
                    HudMath.YawOf(_lag * Vector3.forward));
                // The target carries only yaw, so the lag never picks up pitch or roll and the
                // panel stays level.
                target = Quaternion.Euler(0f, heading, 0f);
            }
            // Seeding on the first frame stops the panel swinging in from the identity rotation.
            if (!_hasLag) { _lag = target; _hasLag = true; }
            float a = HudMath.LerpAlpha(Time.unscaledDeltaTime, S.LagMs);
            _lag = Quaternion.Slerp(_lag, target, a);
            // The tilt is applied in the lagged frame after smoothing, and skipped when all three
            // angles are within 0.01 degrees.
            if (Mathf.Abs(S.Yaw) > 0.01f || Mathf.Abs(S.Pitch) > 0.01f || Mathf.Abs(S.Roll) > 0.01f)
                transform.rotation = _lag * Quaternion.Euler(S.Pitch, S.Yaw, S.Roll);
            else
                transform.rotation = _lag;
            // it follows you around in the world, it does not sit glued to the eyes
            transform.position = _head.position + _lag * Vector3.forward * S.Distance + Vector3.up * S.Lift;

            // Written every frame from the raw head, but on a frame where Collect runs the whole
            // snapshot, Heading included, is replaced below.
            _snap.Heading = HudMath.YawOf(_head.forward);

            float now = Time.unscaledTime;
            HudPart.Now = now;
            if (now >= _nextData)
            {
                // The floor of 0.02 s means a zero or negative DataInterval still collects at most
                // 50 times a second.
                _nextData = now + Mathf.Max(0.02f, S.DataInterval);
                _snap = HudData.Collect(S.ScanRadius);
            }

            for (int i = 0; i < _parts.Length; i++)
            {
                HudPart part = _parts[i];
                if (part == null) continue;
                // Adjust mode shows every part regardless of Visible, PartOn or Wanted; Wanted is
                // only asked when the earlier checks pass.
                bool show = (Visible && S.PartOn != null && i < S.PartOn.Length
                             && S.PartOn[i] && part.Wanted(_snap)) || Editing;
                part.gameObject.SetActive(show);
                if (!show) continue;
                // the offset is placed on the curved plane
                Vector3 op;
                float yaw;
                // Placement and yaw are redone every frame so offset and curve changes take effect
                // without a refresh.
                Curve(OffsetOf(part.Id), out op, out yaw);
                part.Place(op);
                part.SetYaw(yaw);
                if (Editing) part.EditLabel = OffsetLabel(part.Id);
                // Content refresh is throttled per part by its own Interval, separate from the
                // data interval.
                if (now >= part.NextRefresh)
                {
                    part.NextRefresh = now + part.Interval;
                    part.Refresh(_snap);
                }
            }

            if (Editing) UpdateEditPointer();
            else if (_lines[0] != null) HidePointers();
        }

        private Transform FindHead()
        {
            // Prefers the player body's head, then the main camera, and returns null when neither
            // exists.
            if (_head != null && Time.unscaledTime < _nextHeadLookup) return _head;
            _nextHeadLookup = Time.unscaledTime + 1f;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null) return body.Head;
            Camera cam = Camera.main;
            return cam == null ? null : cam.transform;
        }

        // ---------------------------------------------------------------- move mode

        private void UpdateEditPointer()
        {
            // Polled first so the press edge is current for this frame's drag start.
            QueryTriggered();
            EnsurePointers();
            for (int p = 0; p < _parts.Length; p++)
                if (_parts[p] != null) _parts[p].HoverAxis = 0;

            // the player's own hands, from the player body
            FVRPlayerBody body = GM.CurrentPlayerBody;
            // Index 0 is the right hand and 1 the left, matching the pointer line indices.
            FVRViveHand[] hands = new FVRViveHand[] {
                body == null ? null : HandOf(body.RightHand),
                body == null ? null : HandOf(body.LeftHand)
            };

            if (_dragging)
            {
                // release anywhere ends the drag, the value is already live
                if (_dragHand == null || !Held(_dragHand))
                {
                    EndDrag();
                    for (int k = 0; k < 2; k++) ShowLine(k, hands[k], null);
                    return;
                }
                HudPart part = Part(_dragPart);
                Vector3 hit;
                // If the ray misses the dragged part, the last applied value simply stays until it
                // hits again.
                if (part != null && RaycastAt(part, _dragHand, out hit))
                {
                    if (_dragAxis == 3)
                    {
                        // Move works in rig-local space: start offset plus the hit's travel since
                        // the grab; for instance, start x 0.100, grab at 0.200, ray now at 0.263
                        // gives 0.163, snapped to 0.165, then limited to plus or minus 2 m across
                        // and 1.5 m up.
                        Vector3 local = transform.InverseTransformPoint(hit);
                        Vector3 o = _dragStartOffset;
                        o.x = Snap(_dragStartOffset.x + (local.x - _dragStartHit.x));
                        o.y = Snap(_dragStartOffset.y + (local.y - _dragStartHit.y));
                        o.x = Mathf.Clamp(o.x, -2f, 2f);
                        o.y = Mathf.Clamp(o.y, -1.5f, 1.5f);
                        ApplyLiveOffset(_dragPart, o);
                    }
                    else
                    {
                        // the dot distance from where the trigger was pressed, doubled
                        Vector2 delta = part.DotFromLocal(part.transform.InverseTransformPoint(hit)) - _dragStartDot;
                        float k = Mathf.Clamp(S.AdjustGain, 0.05f, 2f);
                        // Example: start width 40, delta.x 3.2, gain 1 gives round(6.4) = 6 and
                        // width 46; an odd result such as 47 becomes 48. Height uses the negated
                        // vertical delta.
                        if (_dragAxis == 1) ApplyLiveSize(part, Even(_dragStartW + Mathf.RoundToInt(2f * delta.x * k)), part.HeightDots);
                        else ApplyLiveSize(part, part.WidthDots, Even(_dragStartH - Mathf.RoundToInt(2f * delta.y * k)));
                    }
                    part.HoverAxis = _dragAxis;
                }
                // While dragging only the dragging hand's line ends on the part; the other hand
                // shows a stub.
                for (int k = 0; k < 2; k++)
                    ShowLine(k, hands[k], (hands[k] == _dragHand) ? Part(_dragPart) : null);
                return;
            }

            // Hover scan: each hand tests parts in array order and the first nonzero band wins, so
            // an earlier part takes priority where parts overlap.
            for (int h = 0; h < 2; h++)
            {
                FVRViveHand hand = hands[h];
                if (hand == null) { ShowLine(h, null, null); continue; }

                HudPart hit = null;
                int band = 0;
                Vector3 hitPoint = Vector3.zero;
                for (int p = 0; p < _parts.Length; p++)
                {
                    HudPart part = _parts[p];
                    if (part == null || !part.gameObject.activeSelf) continue;
                    Vector3 world;
                    if (RaycastAt(part, hand, out world))
                    {
                        Vector2 dot = part.DotFromLocal(part.transform.InverseTransformPoint(world));
                        int isHit = part.HitBand(Mathf.RoundToInt(dot.x), Mathf.RoundToInt(dot.y));
                        if (isHit != 0) { hit = part; band = isHit; hitPoint = world; break; }
                    }
                }

                ShowLine(h, hand, hit);

                if (hit == null) { if (_lines[h] != null) _lines[h].enabled = true; continue; }
                hit.HoverAxis = band;
                // The press edge comes from either hand, so Held checks that this hand is the one
                // pressing before starting its drag.
                if (_triggerEdge && Held(hand))
                {
                    _dragging = true;
                    _dragHand = hand;
                    _dragPart = hit.Id;
                    _dragAxis = band;
                    _dragStartOffset = OffsetOf(hit.Id);
                    _dragStartHit = transform.InverseTransformPoint(hitPoint);
                    _dragStartDot = hit.DotFromLocal(hit.transform.InverseTransformPoint(hitPoint));
                    _dragStartW = hit.WidthDots;
                    _dragStartH = hit.HeightDots;
                    H3udPlugin.Log.LogInfo("dragging " + hit.Id + " on " +
                        (band == 2 ? "height" : band == 1 ? "width" : "position") +
                        " (grab at dot " + Mathf.RoundToInt(_dragStartDot.x) + "," +
                        Mathf.RoundToInt(_dragStartDot.y) + " of " +
                        _dragStartW + "x" + _dragStartH + ")");
                    // Returning here leaves the other hand unchecked this frame so only one drag
                    // can start.
                    return;
                }
            }
        }

        // line from just in front of the hand to the hit point
        private void ShowLine(int index, FVRViveHand hand, HudPart target)
        {
            LineRenderer lr = _lines[index];
            if (lr == null) return;
            if (!Editing || hand == null)
            {
                lr.enabled = false;
                return;
            }
            Transform t = hand.transform;
            Vector3 start = t.position + t.forward * 0.03f;
            Vector3 end;
            if (target == null || !RaycastAt(target, hand, out end))
                end = start + t.forward * 0.55f; // pointing at nothing: a short stub, no endless wire
            lr.enabled = true;
            lr.SetPosition(0, start);
            lr.SetPosition(1, end);
        }

        // the pointer material is built from a built-in shader, not a bundled asset
        private void EnsurePointers()
        {
            for (int i = 0; i < 2; i++)
            {
                if (_lines[i] != null) continue;
                GameObject go = new GameObject("HUD_POINTER_" + i);
                go.transform.SetParent(transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                lr.useWorldSpace = true;
                lr.startWidth = 0.0035f;
                lr.endWidth = 0.0012f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                Shader sh = Shader.Find("Unlit/Color");
                // Shader fallback chain; if neither is found the line keeps its default material.
                if (sh == null) sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    Material mat = new Material(sh);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", HudChrome.HandleColor);
                    lr.material = mat;
                }
                // Lines are created hidden; ShowLine turns them on per frame.
                lr.enabled = false;
                _lines[i] = lr;
            }
        }

        private void HidePointers()
        {
            for (int i = 0; i < 2; i++)
                if (_lines[i] != null) _lines[i].enabled = false;
            // Hover highlights are cleared along with the lines so no band stays lit after leaving
            // adjust mode.
            for (int p = 0; p < _parts.Length; p++)
                if (_parts[p] != null) _parts[p].HoverAxis = 0;
        }

        // trigger press edge, polled once per frame from both hands
        private void QueryTriggered()
        {
            bool held = false;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body != null)
            {
                FVRViveHand r = HandOf(body.RightHand), l = HandOf(body.LeftHand);
                // The two triggers are ORed, so pressing one while the other is already held gives
                // no new edge.
                if (r != null && r.Input.TriggerPressed) held = true;
                if (l != null && l.Input.TriggerPressed) held = true;
            }
            // True only on the single frame the combined state goes from released to pressed.
            _triggerEdge = held && !_triggerWasDown;
            _triggerWasDown = held;
        }

        private static FVRViveHand HandOf(Transform t)
        {
            return t == null ? null : t.GetComponent<FVRViveHand>();
        }

        private static bool Held(FVRViveHand hand)
        {
            return hand != null && hand.Input.TriggerPressed;
        }

        private void EndDrag()
        {
            // The values were written live during the drag, so ending only logs the final offset
            // and clears the hand.
            if (!_dragging) return;
            _dragging = false;
            Vector3 o = OffsetOf(_dragPart);
            H3udPlugin.Log.LogInfo("placed " + _dragPart + " at X " + o.x.ToString("0.000") +
                "  Y " + o.y.ToString("0.000"));
            _dragHand = null;
        }

        private void ApplyLiveOffset(PartId id, Vector3 o)
        {
            int i = (int)id;
            if (S.OffX == null || i < 0 || i >= S.OffX.Length) return;
            // Only X and Y change; the depth offset keeps its stored value.
            S.OffX[i] = o.x;
            S.OffY[i] = o.y;
        }

        // rounds odd sizes up to the next even one
        private static int Even(int v) { return (v & 1) == 0 ? v : v + 1; }

        // resizes the part, then writes its own values back into the settings
        private void ApplyLiveSize(HudPart p, int w, int h)
        {
            p.SetSize(w, h);
            int i = (int)p.Id;
            if (S.SizeW == null || i < 0 || i >= S.SizeW.Length) return;
            // Reads the part's sizes back after SetSize so the settings hold whatever size the
            // part ended up with, not the requested one.
            S.SizeW[i] = p.WidthDots;
            S.SizeH[i] = p.HeightDots;
        }

        // the ray is converted into the part's own local space before testing its surface
        private static bool RaycastAt(HudPart p, FVRViveHand hand, out Vector3 hit)
        {
            hit = Vector3.zero;
            Transform t = hand.transform;
            // Hand origin and forward are moved into the part's local space so RayHitSurface tests
            // against the part's own placed and rotated surface.
            Vector3 origin = p.transform.InverseTransformPoint(t.position);
            Vector3 dir = p.transform.InverseTransformDirection(t.forward);
            Vector3 localHit;
            if (!p.RayHitSurface(origin, dir, out localHit)) return false;
            Vector3 world = p.transform.TransformPoint(localHit);
            float d = Vector3.Distance(t.position, world);
            // Hits closer than 5 cm or farther than 3 m from the hand are rejected.
            if (d < 0.05f || d > 3f) return false;
            hit = world;
            return true;
        }
    }
}
