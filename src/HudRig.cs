/*
 * Keeps seven HUD panels floating ahead of the player's head and lets them be dragged and resized
 * in an adjust mode. Create builds one hidden rig that survives scene loads, and ApplySettings and
 * SetVisible push the shared HudSettings in and switch the object on or off. Each LateUpdate finds
 * the head, smooths its rotation into _lag and places the rig. It then refreshes the HudData
 * snapshot on a timer and shows, positions and refreshes each panel on its own interval. While
 * Editing is on, the same pass drives the hand pointers, which write new offsets and sizes
 * straight back into the settings arrays.
 */
namespace Dravirix.H3UD
{
    using System;
    using BepInEx.Logging;
    using FistVR;
    using UnityEngine;
    using Object = UnityEngine.Object;

    // The rig is parented to nothing. It sits a fixed distance in front of the player head and
    // follows the head's rotation with a smoothed lag. Every part is placed relative to the rig,
    // so the whole feed travels together and each readout keeps its own height.
    internal class HudRig : MonoBehaviour
    {
        /// <summary>
        /// Single rig; Create returns it instead of building a second one.
        /// </summary>
        public static HudRig Instance;
        /// <summary>
        /// Drag edits write into its OffX, OffY, SizeW and SizeH arrays in place, so any holder of
        /// the same arrays sees the change.
        /// </summary>
        public HudSettings S;
        /// <summary>
        /// Gates the panels only; the rig object itself is switched on and off by S.Enabled.
        /// </summary>
        public bool Visible;
        public bool Editing; // adjust mode: pointers on, drag to place

        /// <summary>
        /// Indexed by (int)PartId, so the ids must run from 0 to 6.
        /// </summary>
        private readonly HudPart[] _parts = new HudPart[7];
        /// <summary>
        /// Only Heading is written every frame; the rest is replaced on the DataInterval timer.
        /// </summary>
        private HudSnapshot _snap;
        /// <summary>
        /// False until the first head rotation is seen, so the lag starts at the head instead of
        /// turning in from identity.
        /// </summary>
        private bool _hasLag;
        private float _nextData;
        private Transform _head;
        /// <summary>
        /// Time after which FindHead may look the head up again.
        /// </summary>
        private float _nextHeadLookup;
        /// <summary>
        /// Smoothed head rotation; the rig is both turned and positioned along it.
        /// </summary>
        private Quaternion _lag = Quaternion.identity;

        // manual drag placement (adjust mode only)
        private readonly LineRenderer[] _lines = new LineRenderer[2];
        /// <summary>
        /// Hand that owns the active drag; releasing its trigger ends the drag.
        /// </summary>
        private FVRViveHand _dragHand;
        private PartId _dragPart;
        private int _dragAxis;            // 0 off, 1 width, 3 move, otherwise height
        private Vector3 _dragStartOffset; // panel center at grab
        private Vector3 _dragStartHit;    // ray hit in rig space at grab
        private Vector2 _dragStartDot;    // grab dot in the panel grid
        private int _dragStartW;
        private int _dragStartH;
        private bool _dragging;
        /// <summary>
        /// Static, so the press state is shared by every rig; _triggerEdge is true only on the
        /// frame a trigger goes down.
        /// </summary>
        private static bool _triggerWasDown;
        private static bool _triggerEdge;

        /// <summary>
        /// Returns the existing instance if there is one; otherwise builds a rig that is kept
        /// across scene loads and starts inactive until settings enable it.
        /// </summary>
        public static HudRig Create()
        {
            if (Instance != null)
            {
                return Instance;
            }
            GameObject go = new GameObject("H3UD_Rig");
            DontDestroyOnLoad(go);
            HudRig rig = go.AddComponent<HudRig>();
            rig.Build();
            Instance = rig;
            return rig;
        }

        /// <summary>
        /// Parts start inactive with the rig; ApplySettings or SetVisible activate it once
        /// S.Enabled is set.
        /// </summary>
        private void Build()
        {
            AddPart<CompassPart>(PartId.Compass);
            AddPart<StatusPart>(PartId.Status);
            AddPart<ScorePart>(PartId.Score);
            AddPart<AmmoPart>(PartId.Ammo);
            AddPart<HealthPart>(PartId.Health);
            AddPart<ReloadPart>(PartId.Reload);
            AddPart<GrenadePart>(PartId.Grenades);
            gameObject.SetActive(false);
        }

        private void AddPart<T>(PartId id) where T : HudPart
        {
            GameObject go = new GameObject(id.ToString());
            go.transform.SetParent(transform, false);
            T part = go.AddComponent<T>();
            part.Id = id;
            part.BuildPart();
            // Example: id 0 first refreshes 8ms after build and id 6 after 56ms, so the parts do
            // not all redraw in the same frame.
            part.NextRefresh = Time.unscaledTime + (0.008f * ((int)id + 1)); // stagger first refreshes
            _parts[(int)id] = part;
        }

        /// <summary>
        /// Returns null for an id outside the array instead of throwing.
        /// </summary>
        public HudPart Part(PartId id)
        {
            int i = (int)id;
            return i >= 0 && i < _parts.Length ? _parts[i] : null;
        }

        // settings changed (preview drag, editor toggle): reapply to everything that is alive
        public void ApplySettings(HudSettings s)
        {
            // Compares the old and new Enabled before S is replaced, so an off-to-on switch can
            // reset the data timer below.
            bool wasOff = !S.Enabled && s.Enabled;
            S = s;
            // With no PartOn array, S is stored but the palette, parts and active state are left
            // untouched.
            if (S.PartOn == null)
            {
                return;
            }
            HudPalette.Apply(S.Text, S.Accent);
            HudPart.SetPlate(S.PlateAlpha, S.Background);

            for (int i = 0; i < _parts.Length; i++)
            {
                HudPart p = _parts[i];
                // While editing, the panels keep their live drag size and are not reset from
                // settings.
                if (p == null || Editing)
                {
                    continue;
                }
                // resized panels are saved; unresized parts keep their build default (size 0 = default)
                if (S.SizeW != null && i < S.SizeW.Length && S.SizeW[i] > 0 && S.SizeH[i] > 0)
                {
                    p.SetSize(S.SizeW[i], S.SizeH[i]);
                }
                p.SetCurve(S.CurveRadius);
                p.FacePlayer(S.DotSize, S.VanillaFont, S.OnTop, S.VanillaSize);
            }
            if (S.Enabled && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            if (!S.Enabled && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
            if (wasOff && S.Enabled)
            {
                _nextData = 0f; // just switched on: gather now
            }
        }

        /// <summary>
        /// The rig object still follows S.Enabled; the Visible flag only decides, in LateUpdate,
        /// whether each part is shown.
        /// </summary>
        public void SetVisible(bool visible)
        {
            Visible = visible;
            if (S.Enabled && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            if (!S.Enabled && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Switching edit mode cancels any drag without logging it, makes every part refresh on the
        /// next frame and hides the pointers on exit.
        /// </summary>
        public void SetEditing(bool on)
        {
            if (Editing == on)
            {
                return;
            }
            Editing = on;
            _dragging = false;
            if (!gameObject.activeSelf && S.Enabled)
            {
                gameObject.SetActive(true);
            }
            for (int i = 0; i < _parts.Length; i++)
            {
                HudPart p = _parts[i];
                if (p == null)
                {
                    continue;
                }
                p.Editing = on;
                if (on)
                {
                    p.EditLabel = OffsetLabel(p.Id);
                }
                p.NextRefresh = 0f; // show the offset label immediately
            }
            if (!on)
            {
                HidePointers();
            }
            H3udPlugin.Log.LogInfo(on
                ? "adjust mode on: right edge drags the width, top edge the height, the middle moves the panel"
                : "move mode off");
        }

        /// <summary>
        /// Example: offset (0.1, -0.25) on a 40x12 panel gives "X 0.100  Y -0.250  40x12".
        /// </summary>
        private string OffsetLabel(PartId id)
        {
            Vector3 o = OffsetOf(id);
            HudPart p = Part(id);
            string size = p == null ? "" : "  " + p.WidthDots + "x" + p.HeightDots;
            return "X " + o.x.ToString("0.000") + "  Y " + o.y.ToString("0.000") + size;
        }

        /// <summary>
        /// Reports 0 x 0 for a part that does not exist.
        /// </summary>
        public void SizeOf(PartId id, out int w, out int h)
        {
            HudPart p = Part(id);
            w = p == null ? 0 : p.WidthDots;
            h = p == null ? 0 : p.HeightDots;
        }

        // Snap drag output to a clean 5mm grid
        public static float Snap(float v)
        {
            // Example: 0.0124 / 0.005 = 2.48 rounds to 2, giving 0.010; 0.0176 gives 3.52,
            // rounding to 4 and giving 0.020.
            return (float)Math.Round(v / 0.005, MidpointRounding.AwayFromZero) * 0.005f;
        }

        // opt-in: place the panel's pivot on a cylinder of the set radius around the player
        private void Curve(Vector3 o, out Vector3 pos, out float yawDeg)
        {
            // With a radius of 0.05 or less, the offset is used as it is with a flat 180 degree
            // yaw.
            yawDeg = 180f;
            pos = o;
            float r = S.CurveRadius;
            if (r <= 0.05f)
            {
                return;
            }
            // x is held within 92% of the radius before HudMath works out sag and yaw; for r = 1,
            // an x of 1.5 is placed at 0.92.
            float x = Mathf.Clamp(o.x, -r * 0.92f, r * 0.92f);
            float sag = HudMath.CurveSag(x, r);
            yawDeg = 180f + HudMath.CurveYawDeg(x, r);
            // The sag is subtracted from the depth offset, so panels further out along x sit at a
            // different depth than centred ones.
            pos = new Vector3(x, o.y, o.z - sag);
        }

        /// <summary>
        /// Read from the settings arrays on each call; a missing array or an out-of-range id gives
        /// zero.
        /// </summary>
        public Vector3 OffsetOf(PartId id)
        {
            int i = (int)id;
            if (S.OffX == null || i < 0 || i >= S.OffX.Length)
            {
                return Vector3.zero;
            }
            return new Vector3(S.OffX[i], S.OffY[i], S.OffZ[i]);
        }

        /// <summary>
        /// Runs after the frame's Update calls, so the rig is placed from this frame's head pose.
        /// </summary>
        private void LateUpdate()
        {
            if (!S.Enabled)
            {
                return;
            }

            // Looked up only while no head is held; a destroyed head compares equal to null and is
            // searched for again.
            if (_head == null)
            {
                _head = FindHead();
            }
            if (_head == null)
            {
                return;
            }

            Quaternion headRot = _head.rotation;
            if (S.HorizonLock)
            {
                // horizon lock: only the heading is followed, the rig stays level
                Vector3 head = _head.forward;
                // The current lag heading is handed to HudMath as a reference heading.
                float horizonHeading = HudMath.HorizonHeading(head.x, head.y, head.z, HudMath.YawOf(_lag * Vector3.forward));
                headRot = Quaternion.Euler(0f, horizonHeading, 0f);
            }
            if (!_hasLag)
            {
                _lag = headRot;
                _hasLag = true;
            }
            // Alpha comes from unscaled frame time and LagMs, so the follow speed is not affected
            // by the game's time scale.
            float a = HudMath.LerpAlpha(Time.unscaledDeltaTime, S.LagMs);
            _lag = Quaternion.Slerp(_lag, headRot, a);

            // Near-zero tilt settings are skipped and the lag is used directly.
            if (Mathf.Abs(S.Yaw) > 0.01f || Mathf.Abs(S.Pitch) > 0.01f || Mathf.Abs(S.Roll) > 0.01f)
            {
                transform.rotation = _lag * Quaternion.Euler(S.Pitch, S.Yaw, S.Roll);
            }
            else
            {
                transform.rotation = _lag;
            }
            // Position uses the lagged direction too, so the rig swings around the head with the
            // same delay; Lift is a world-up offset that does not tilt with the head.
            transform.position = _head.position + (_lag * Vector3.forward * S.Distance) + (Vector3.up * S.Lift);

            // Written every frame from the raw head so the compass need not wait for the data
            // timer; on a frame where Collect runs, _snap is replaced and the heading is whatever
            // Collect returns.
            _snap.Heading = HudMath.YawOf(_head.forward);
            float now = Time.unscaledTime;
            HudPart.Now = now;
            if (now >= _nextData)
            {
                // The 20ms floor keeps a zero or negative interval from collecting more than 50
                // times a second.
                _nextData = now + Mathf.Max(0.02f, S.DataInterval);
                _snap = HudData.Collect(S.ScanRadius);
            }

            for (int i = 0; i < _parts.Length; i++)
            {
                HudPart p = _parts[i];
                if (p == null)
                {
                    continue;
                }
                // Edit mode shows every part, even ones switched off or with nothing to show, so
                // they can all be placed.
                bool wanted = (Visible && S.PartOn != null && i < S.PartOn.Length && S.PartOn[i] && p.Wanted(_snap)) || Editing;
                if (p.gameObject.activeSelf != wanted)
                {
                    p.gameObject.SetActive(wanted);
                }
                if (!wanted)
                {
                    continue;
                }
                Vector3 o;
                float yawDeg;
                Curve(OffsetOf(p.Id), out o, out yawDeg);
                // Placement and yaw are applied every frame for shown parts; only the content
                // redraw waits for NextRefresh.
                p.Place(o);
                p.SetYaw(yawDeg);
                if (Editing)
                {
                    p.EditLabel = OffsetLabel(p.Id); // live X / Y readout while dragging
                }
                if (now >= p.NextRefresh)
                {
                    // The next refresh is counted from now, not from the old due time, so a late
                    // frame shifts the schedule instead of causing catch-up refreshes.
                    p.NextRefresh = now + p.Interval;
                    p.Refresh(_snap);
                }
            }

            if (Editing)
            {
                UpdateEditPointer();
            }
            else if (_lines[0] != null)
            {
                // Once pointers exist, they are disabled on every frame outside edit mode.
                HidePointers();
            }
        }

        private Transform FindHead()
        {
            // prefer the player body's head; fall back to the main camera
            if (_head != null && Time.unscaledTime < _nextHeadLookup)
            {
                // Returns the held head until a second has passed since the last lookup.
                return _head;
            }
            _nextHeadLookup = Time.unscaledTime + 1f;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null)
            {
                return body.Head;
            }
            Camera cam = Camera.main;
            return cam != null ? cam.transform : null;
        }

        // Manual placement: each hand casts a line; pressing the trigger while the line is on a
        // panel grabs it. The middle moves the panel on the plane of the glass (snapped to 5mm),
        // the edges resize it.
        private void UpdateEditPointer()
        {
            // Trigger edges are read before any grab test, so _triggerEdge below is true only on
            // the press frame.
            QueryTriggered();
            EnsurePointers();

            // Hover marks are cleared and then set again for whichever part a ray is on this
            // frame.
            for (int i = 0; i < _parts.Length; i++)
            {
                if (_parts[i] != null)
                {
                    _parts[i].HoverAxis = 0;
                }
            }

            FVRPlayerBody body = GM.CurrentPlayerBody;
            // Index 0 is the right hand and 1 the left, matching the two pointer lines.
            FVRViveHand[] hands = { body == null ? null : HandOf(body.RightHand), body == null ? null : HandOf(body.LeftHand) };

            if (_dragging)
            {
                // Releasing the trigger ends the drag; the new offset or size is already in the
                // settings.
                if (_dragHand == null || !Held(_dragHand))
                {
                    EndDrag();
                    for (int i = 0; i < 2; i++)
                    {
                        ShowLine(i, hands[i], null);
                    }
                    return;
                }
                HudPart p = Part(_dragPart);
                Vector3 hit;
                // If the ray leaves the panel, the drag is held rather than ended, and resumes
                // when the ray hits again.
                if (p != null && RaycastAt(p, _dragHand, out hit))
                {
                    if (_dragAxis == 3)
                    {
                        // the middle drags the panel: center follows the ray on the glass
                        Vector3 local = transform.InverseTransformPoint(hit);
                        Vector3 moved = _dragStartOffset;
                        // The ray's travel since the grab, in rig space, is added to the starting
                        // center. Example: start X 0.100 and the hit moved 0.0124 right gives
                        // 0.1124, snapped to 0.110.
                        moved.x = Snap(_dragStartOffset.x + (local.x - _dragStartHit.x));
                        moved.y = Snap(_dragStartOffset.y + (local.y - _dragStartHit.y));
                        // Kept within 2 either side and 1.5 up or down of the rig center.
                        moved.x = Mathf.Clamp(moved.x, -2f, 2f);
                        moved.y = Mathf.Clamp(moved.y, -1.5f, 1.5f);
                        ApplyLiveOffset(_dragPart, moved);
                    }
                    else
                    {
                        // edges resize the panel: count font dots from the grab point, on the grid
                        // of the grab (a resize since then moved the grid by half the change)
                        Vector2 dots = p.DotFromLocal(p.transform.InverseTransformPoint(hit)) - _dragStartDot
                            - new Vector2((p.WidthDots - _dragStartW) * 0.5f, (p.HeightDots - _dragStartH) * 0.5f);
                        float gain = Mathf.Clamp(S.AdjustGain, 0.05f, 2f);
                        if (_dragAxis == 1)
                        {
                            // Doubled, scaled by gain, then made even. Example: start 40, 3 dots
                            // right, gain 0.5 gives 40 + 3 = 43, raised to 44.
                            ApplyLiveSize(p, Even(_dragStartW + Mathf.RoundToInt(2f * dots.x * gain)), p.HeightDots);
                        }
                        else
                        {
                            // Height takes the opposite sign: a negative y change adds height.
                            // Example: start 20, dots.y -2.4, gain 0.5 gives round(-2.4) = -2, so
                            // 22.
                            ApplyLiveSize(p, p.WidthDots, Even(_dragStartH - Mathf.RoundToInt(2f * dots.y * gain)));
                        }
                    }
                    p.HoverAxis = _dragAxis;
                }
                for (int i = 0; i < 2; i++)
                {
                    // Only the dragging hand's line ends on the dragged panel; the other hand
                    // shows its idle line.
                    ShowLine(i, hands[i], hands[i] == _dragHand ? Part(_dragPart) : null);
                }
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                FVRViveHand hand = hands[i];
                if (hand == null)
                {
                    ShowLine(i, null, null);
                    continue;
                }
                HudPart hit = null;
                int hitAxis = 0;
                Vector3 hitPoint = Vector3.zero;
                // Parts are tried in id order, so where panels overlap the lower id wins.
                for (int j = 0; j < _parts.Length; j++)
                {
                    HudPart p = _parts[j];
                    Vector3 point;
                    if (p == null || !p.gameObject.activeSelf || !RaycastAt(p, hand, out point))
                    {
                        continue;
                    }
                    // the first panel with a grab band under the ray takes it
                    Vector2 dot = p.DotFromLocal(p.transform.InverseTransformPoint(point));
                    // HitBand returns 0 when the ray is on a panel but not on a grab band, and the
                    // search moves on to the next panel.
                    int axis = p.HitBand(Mathf.RoundToInt(dot.x), Mathf.RoundToInt(dot.y));
                    if (axis != 0)
                    {
                        hit = p;
                        hitAxis = axis;
                        hitPoint = point;
                        break;
                    }
                }
                ShowLine(i, hand, hit);
                if (hit == null)
                {
                    if (_lines[i] != null)
                    {
                        _lines[i].enabled = true; // visible still-line (idle), no hit
                    }
                    continue;
                }
                hit.HoverAxis = hitAxis; // tell the hovered part which handle the ray is over
                // A grab needs a fresh press while the ray is on a band; holding the trigger as
                // the ray slides onto a panel does not start a drag.
                if (_triggerEdge && Held(hand))
                {
                    _dragging = true;
                    _dragHand = hand;
                    _dragPart = hit.Id;
                    _dragAxis = hitAxis;
                    // Start offset, hit point, grab dot and size are saved so that each later
                    // frame works from the grab, not from the previous frame.
                    _dragStartOffset = OffsetOf(hit.Id);
                    _dragStartHit = transform.InverseTransformPoint(hitPoint);
                    _dragStartDot = hit.DotFromLocal(hit.transform.InverseTransformPoint(hitPoint));
                    _dragStartW = hit.WidthDots;
                    _dragStartH = hit.HeightDots;
                    H3udPlugin.Log.LogInfo("dragging " + hit.Id + " on " + (hitAxis == 1 ? "width" : hitAxis == 2 ? "height" : "position") + " (grab at dot " + Mathf.RoundToInt(_dragStartDot.x) + "," + Mathf.RoundToInt(_dragStartDot.y) + " of " + _dragStartW + "x" + _dragStartH + ")");
                    // Returning here leaves the other hand for the next frame, so only one drag
                    // starts at a time.
                    return;
                }
            }
        }

        /// <summary>
        /// Draws from 3cm ahead of the hand to the hit on the target, or a fixed line when there is
        /// no target or the ray misses it.
        /// </summary>
        private void ShowLine(int index, FVRViveHand hand, HudPart target)
        {
            LineRenderer lr = _lines[index];
            if (lr == null)
            {
                return;
            }
            if (!Editing || hand == null)
            {
                lr.enabled = false;
                return;
            }
            Transform t = hand.transform;
            Vector3 start = t.position + t.forward * 0.03f;
            Vector3 end;
            if (target != null && RaycastAt(target, hand, out end))
            {
                lr.enabled = true;
                lr.SetPosition(0, start);
                lr.SetPosition(1, end);
            }
            else
            {
                end = start + t.forward * 0.55f; // idle 55cm line
                lr.enabled = true;
                lr.SetPosition(0, start);
                lr.SetPosition(1, end);
            }
        }

        /// <summary>
        /// Creates each pointer line once, parented to the rig, with a coloured material when one
        /// of the two shaders is found; otherwise no material is set.
        /// </summary>
        private void EnsurePointers()
        {
            for (int i = 0; i < 2; i++)
            {
                if (_lines[i] != null)
                {
                    continue;
                }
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
                if (sh == null)
                {
                    sh = Shader.Find("Sprites/Default");
                }
                if (sh != null)
                {
                    Material m = new Material(sh);
                    if (m.HasProperty("_Color"))
                    {
                        m.SetColor("_Color", HudChrome.HandleColor);
                    }
                    lr.material = m;
                }
                lr.enabled = false;
                _lines[i] = lr;
            }
        }

        /// <summary>
        /// Also clears hover marks so no part keeps a hover axis after edit mode.
        /// </summary>
        private void HidePointers()
        {
            for (int i = 0; i < 2; i++)
            {
                if (_lines[i] != null)
                {
                    _lines[i].enabled = false;
                }
            }
            for (int j = 0; j < _parts.Length; j++)
            {
                if (_parts[j] != null)
                {
                    _parts[j].HoverAxis = 0;
                }
            }
        }

        // edge detection: a fresh trigger press on either hand
        private void QueryTriggered()
        {
            bool down = false;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body != null)
            {
                FVRViveHand right = HandOf(body.RightHand);
                FVRViveHand left = HandOf(body.LeftHand);
                if (right != null && right.Input.TriggerPressed)
                {
                    down = true;
                }
                if (left != null && left.Input.TriggerPressed)
                {
                    down = true;
                }
            }
            // Example: a trigger held over two frames gives true then false; released and pressed
            // again, it gives true.
            _triggerEdge = down && !_triggerWasDown;
            _triggerWasDown = down;
        }

        private static FVRViveHand HandOf(Transform t)
        {
            return t == null ? null : t.GetComponent<FVRViveHand>();
        }

        private static bool Held(FVRViveHand hand)
        {
            return hand != null && hand.Input.TriggerPressed;
        }

        /// <summary>
        /// Only logs the placement; the offset was already written live during the drag, and
        /// _dragPart is left set.
        /// </summary>
        private void EndDrag()
        {
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            Vector3 o = OffsetOf(_dragPart);
            H3udPlugin.Log.LogInfo("placed " + _dragPart + " at X " + o.x.ToString("0.000") + "  Y " + o.y.ToString("0.000"));
            _dragHand = null;
        }

        /// <summary>
        /// Writes X and Y only, so Z keeps its saved value; ignored when the offset arrays do not
        /// cover the id.
        /// </summary>
        private void ApplyLiveOffset(PartId id, Vector3 o)
        {
            int i = (int)id;
            if (S.OffX == null || i < 0 || i >= S.OffX.Length)
            {
                return;
            }
            S.OffX[i] = o.x;
            S.OffY[i] = o.y;
        }

        /// <summary>
        /// Odd values go up by one: 43 becomes 44 and -3 becomes -2.
        /// </summary>
        private static int Even(int v)
        {
            return (v & 1) != 0 ? v + 1 : v;
        }

        /// <summary>
        /// The part applies the size first, and its own WidthDots and HeightDots are then saved, so
        /// any limit the part enforces is what gets stored.
        /// </summary>
        private void ApplyLiveSize(HudPart p, int w, int h)
        {
            p.SetSize(w, h);
            int i = (int)p.Id;
            if (S.SizeW == null || i < 0 || i >= S.SizeW.Length)
            {
                return;
            }
            S.SizeW[i] = p.WidthDots;
            S.SizeH[i] = p.HeightDots;
        }

        /// <summary>
        /// The hand's position and forward are moved into the panel's local space for the surface
        /// test, and the hit comes back in world space; hits under 5cm or beyond 3m from the hand
        /// are rejected.
        /// </summary>
        private static bool RaycastAt(HudPart p, FVRViveHand hand, out Vector3 hit)
        {
            hit = Vector3.zero;
            Transform t = hand.transform;
            Vector3 origin = p.transform.InverseTransformPoint(t.position);
            Vector3 dir = p.transform.InverseTransformDirection(t.forward);
            Vector3 local;
            if (!p.RayHitSurface(origin, dir, out local))
            {
                return false;
            }
            Vector3 world = p.transform.TransformPoint(local);
            float dist = Vector3.Distance(t.position, world);
            if (dist < 0.05f || dist > 3.0f)
            {
                return false; // too close or out of reach
            }
            hit = world;
            return true;
        }
    }
}
