/*
 * Draws a short-lived X mark at the point where a shot damaged an enemy, an encryption target node
 * or a hold-point system core, and turns it red when the hit killed. Tick is the only driver. It
 * runs three watchers that compare each watched value with its value from the previous tick, and
 * each drop calls Spawn. Advance then ages, orients, scales and fades the pooled marks. Configure
 * must run with enabled true before Tick does anything; it builds the root object, the shared
 * quad, the X texture and one renderer per pool slot. Every watcher, and the pool, is kept in
 * static state.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dravirix.H3UD
{
    // Places a brief X where a shot landed, coloured by whether it killed.
    //
    // One shared quad, a pool of renderers and a procedurally built texture.
    // Materials are resolved from shaders already resident in the game.
    // Hits are detected by polling enemy link integrity, node counters and
    // sub-targets, and the defence core's health.
    internal static class HitMarks
    {
        /// <summary>
        /// Upper bound on marks shown at once; once every slot is live, Spawn reuses the oldest
        /// one.
        /// </summary>
        private const int PoolSize = 16;

        // How often the scene is rescanned for new sosigs.
        internal static float SosigRefreshSeconds = 1f;

        // Coalesce window for near-simultaneous marks, e.g. a multi-pellet blast.
        private const float MergeDistance = 0.05f; // metres
        /// <summary>
        /// A new mark merges into a live one only if both rules hold: within 0.05 m and within 0.06
        /// s of its birth. For example, two pellets landing 3 cm apart 20 ms apart make one mark.
        /// </summary>
        private const float MergeSeconds = 0.06f;
        /// <summary>
        /// Seconds between rescans for encryption targets, matching the sosig rescan rate.
        /// </summary>
        private const float NodeRefreshSeconds = 1f;

        /// <summary>
        /// When false, Tick returns at once. Fail and a failed Build also clear it, not only
        /// Configure.
        /// </summary>
        private static bool _enabled;
        /// <summary>
        /// Set at the start of Build, even if Build later throws, so a broken setup is never
        /// retried.
        /// </summary>
        private static bool _configured;
        private static Color32 _hitColor = new Color32(255, 255, 255, 255);
        private static Color32 _killColor = new Color32(255, 74, 64, 255);
        private static float _sizeMetres = 0.045f;
        private static float _lifeSeconds = 0.40f;
        /// <summary>
        /// NaN means no core is being watched, or its health has not been read; WatchCore never
        /// fires against a NaN baseline.
        /// </summary>
        private static float _coreHealth = float.NaN;

        /// <summary>
        /// Fixed pool of marks; each slot keeps its own GameObject and its own Material, so each
        /// slot's colour and alpha are set on its own.
        /// </summary>
        private static readonly Mark[] _marks = new Mark[PoolSize];
        /// <summary>
        /// Watched sosigs keyed by instance ID. A Unity object destroyed after it was stored reads
        /// as null here and is pruned at the next rescan.
        /// </summary>
        private static readonly Dictionary<int, Sosig> _sosigs = new Dictionary<int, Sosig>();
        /// <summary>
        /// Per-sosig snapshot of each link's integrity from the previous tick, indexed like
        /// Sosig.Links.
        /// </summary>
        private static readonly Dictionary<int, float[]> _integrity = new Dictionary<int, float[]>();
        private static readonly List<int> _staleIds = new List<int>();
        private static readonly List<NodeTrack> _nodes = new List<NodeTrack>();
        /// <summary>
        /// Distinct failure messages already logged, capped at PoolSize entries so the list stays
        /// small.
        /// </summary>
        private static readonly List<string> _reported = new List<string>();
        private static readonly List<TNH_EncryptionTarget> _targets = new List<TNH_EncryptionTarget>();

        private static GameObject _root;
        private static Texture2D _xTexture;
        private static Mesh _quad;
        /// <summary>
        /// Unscaled time at which the next sosig rescan may run; rescans also need ScanBudget.Take
        /// to return true.
        /// </summary>
        private static float _nextSosigRefresh;
        private static float _nextNodeRefresh;
        private static int _failCount;
        /// <summary>
        /// Label for the watcher that called Spawn, used only in the Perf tally key.
        /// </summary>
        private static string _spawnSource = "?";

        // The defence core being watched and when it may first produce a mark.
        private static TNH_HoldPointSystemCore _core;
        /// <summary>
        /// Core changes seen before this time are ignored, so the health read on arrival is never
        /// mistaken for damage.
        /// </summary>
        private static float _coreSettle;

        /// <summary>
        /// sizeCm and lifeMs arrive in centimetres and milliseconds and are stored in metres and
        /// seconds.
        /// </summary>
        internal static void Configure(bool enabled, Color32 hit, Color32 kill,
                                       float sizeCm, float lifeMs)
        {
            _enabled = enabled;
            _hitColor = hit;
            _killColor = kill;
            // For example, 4.5 cm becomes 0.045 m, and 50 cm clamps to 20 cm, which becomes 0.2 m.
            _sizeMetres = Mathf.Clamp(sizeCm, 1f, 20f) / 100f;
            _lifeSeconds = Mathf.Clamp(lifeMs, 100f, 2000f) / 1000f;

            // Objects are built once, on the first enabled call; later calls only change settings.
            if (!_configured && enabled) Build();

            // Turning off clears every slot's Live flag as well as hiding it, so no stale mark
            // comes back when re-enabled.
            if (!enabled) HideAll();
        }

        /// <summary>
        /// Builds the persistent root and all PoolSize slots, each inactive until Spawn activates
        /// it.
        /// </summary>
        private static void Build()
        {
            _configured = true;

            try
            {
                _root = new GameObject("H3UD_Hitmarks");
                // Kept across scene loads so the pool survives level changes.
                UnityEngine.Object.DontDestroyOnLoad(_root);

                _xTexture = BuildXTexture();

                for (int i = 0; i < PoolSize; i++)
                {
                    GameObject go = new GameObject("mark" + i.ToString());
                    go.transform.SetParent(_root.transform, false);

                    MeshFilter mf = go.AddComponent<MeshFilter>();
                    mf.sharedMesh = Quad();

                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.lightProbeUsage = LightProbeUsage.Off;
                    mr.reflectionProbeUsage = ReflectionProbeUsage.Off;

                    Material mat = NewMaterial();
                    if (mat != null)
                    {
                        if (mat.HasProperty("_MainTex"))
                            mat.SetTexture("_MainTex", _xTexture);
                        // Queue 3010 draws after Unity's standard Transparent queue (3000), so the
                        // X draws after most transparent scene geometry.
                        mat.renderQueue = 3010;
                        mr.sharedMaterial = mat;
                    }

                    // Slots start hidden; Spawn is the only place that activates one.
                    go.SetActive(false);
                    _marks[i] = new Mark { Go = go, Mat = mat };
                }
            }
            catch (Exception ex)
            {
                if (H3udPlugin.Log != null) H3udPlugin.Log.LogError("hitmarker setup failed: " + ex.Message);
                // A setup error turns marks off for the session, since _configured is already true
                // and Build will not run again.
                _enabled = false;
            }
        }

        /// <summary>
        /// Prefers the HUD overlay shader, then tries each fallback name in turn. It accepts only a
        /// material that exposes _MainTex and returns null when none does, in which case the slot
        /// gets no material and Advance skips its colour.
        /// </summary>
        private static Material NewMaterial()
        {
            Shader shader = HudPart.OverlayShaderForMarkers();
            Material mat = shader != null ? new Material(shader) : null;

            if (mat == null)
            {
                string[] fallbacks = { "Unlit/Transparent", "Sprites/Default", "Particles/Alpha Blended" };
                for (int i = 0; i < fallbacks.Length && mat == null; i++)
                {
                    Shader found = Shader.Find(fallbacks[i]);
                    if (found == null) continue;
                    Material m = new Material(found);
                    if (m.HasProperty("_MainTex")) mat = m;
                    else UnityEngine.Object.Destroy(m);
                }
            }

            // The overlay-shader material is checked here too, because the fallback loop only
            // checks the fallbacks.
            if (mat != null && !mat.HasProperty("_MainTex"))
            {
                UnityEngine.Object.Destroy(mat);
                return null;
            }
            return mat;
        }

        /// <summary>
        /// Builds a 16×16 X. Each diagonal is three pixels wide and a two-pixel transparent margin
        /// surrounds it. For example, (5,5) and (5,6) are opaque, while (0,0) sits on a diagonal
        /// but inside the margin and stays clear.
        /// </summary>
        private static Texture2D BuildXTexture()
        {
            const int size = 16;
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear;    // point-filtered pixel art aliases
            tex.wrapMode = TextureWrapMode.Clamp;

            Color32[] clear = new Color32[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool d1 = Mathf.Abs(x - y) <= 1;
                    bool d2 = Mathf.Abs(x - (size - 1 - y)) <= 1;
                    // Colour stays white everywhere so the material's _Color sets the visible
                    // tint; only alpha carries the shape.
                    bool within = x >= 2 && x <= size - 3 && y >= 2 && y <= size - 3 && (d1 || d2);
                    clear[y * size + x] = within ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }

            tex.SetPixels32(clear);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds the unit quad once, centred on the origin in the XY plane, and then returns the
        /// same instance to every slot.
        /// </summary>
        private static Mesh Quad()
        {
            if (_quad != null) return _quad;

            _quad = new Mesh();
            _quad.name = "H3UD_HitQuad";
            _quad.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
            };
            _quad.uv = new[] {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            // Under Unity's clockwise front-face rule, this winding faces a viewer looking along
            // the quad's +Z, the direction Advance's LookRotation points away from the head.
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _quad.RecalculateBounds();
            return _quad;
        }

        private static void HideAll()
        {
            for (int i = 0; i < PoolSize; i++)
            {
                if (_marks[i].Go != null) _marks[i].Go.SetActive(false);
                _marks[i].Live = false;
            }
        }

        // Only reads game state, each watcher inside its own try.
        internal static void Tick()
        {
            if (!_enabled) return;
            if (!_configured) Build();
            if (!_configured) return;

            // Unscaled time keeps mark timing and scan intervals independent of time-scale
            // changes.
            float now = Time.unscaledTime;

            try { WatchSosigs(now); } catch (Exception ex) { Fail("sosig watch", ex); }
            try { WatchNodes(now); } catch (Exception ex) { Fail("node watch", ex); }
            try { WatchCore(now); } catch (Exception ex) { Fail("core watch", ex); }

            // Runs after the watchers so a mark spawned this tick is placed and scaled in the same
            // frame.
            Advance(now);
        }

        /// <summary>
        /// Any watcher exception counts toward the Perf note, logs once per distinct
        /// type-and-message key, and then turns the whole feature off.
        /// </summary>
        private static void Fail(string what, Exception ex)
        {
            _failCount++;
            string key = what + ": " + ex.GetType().Name + ": " + ex.Message;
            if (_reported.Contains(key)) return;
            if (_reported.Count < PoolSize) _reported.Add(key);
            if (H3udPlugin.Log != null) H3udPlugin.Log.LogError("hitmarker read failed - " + key);
            Perf.Note("watchfail", _failCount);
            _enabled = false;
        }

        /// <summary>
        /// On a rescan, new sosigs are recorded along with their current link integrity, so a sosig
        /// first seen already damaged does not fire. Destroyed sosigs are pruned. The diff against
        /// the previous tick runs every tick.
        /// </summary>
        private static void WatchSosigs(float now)
        {
            if (now >= _nextSosigRefresh && ScanBudget.Take(0.08f))
            {
                _nextSosigRefresh = now + SosigRefreshSeconds;

                Perf.Start();
                Sosig[] all = UnityEngine.Object.FindObjectsOfType<Sosig>();
                int found = all != null ? all.Length : 0;
                for (int i = 0; i < found; i++)
                {
                    Sosig s = all[i];
                    if (s == null) continue;

                    // Instance IDs stay unique for the object's lifetime, so they serve as
                    // dictionary keys.
                    int id = s.GetInstanceID();
                    if (!_sosigs.ContainsKey(id))
                    {
                        _sosigs[id] = s;

                        int n = s.Links != null ? s.Links.Count : 0;
                        // Snapshot length is fixed at first sight; the diff loop below compares
                        // only up to the shorter of this and the live link count.
                        float[] prior = new float[n];
                        for (int l = 0; l < n; l++)
                        {
                            SosigLink link = s.Links[l];
                            prior[l] = link != null ? link.m_integrity : 0f;
                        }
                        _integrity[id] = prior;
                    }
                    else
                    {
                        // Reassigning an existing key does not change the dictionary's key set.
                        _sosigs[id] = s;
                    }
                }
                Perf.Stop("sosig-scan", found);

                // Collected first and removed afterwards, because a Dictionary cannot be changed
                // while it is being enumerated.
                _staleIds.Clear();
                foreach (KeyValuePair<int, Sosig> kv in _sosigs)
                    if (kv.Value == null) _staleIds.Add(kv.Key);
                for (int i = 0; i < _staleIds.Count; i++)
                {
                    _sosigs.Remove(_staleIds[i]);
                    _integrity.Remove(_staleIds[i]);
                }
            }

            // Only the array contents change during this loop, never the dictionary, so
            // enumeration stays valid.
            foreach (KeyValuePair<int, float[]> kv in _integrity)
            {
                Sosig s;
                if (!_sosigs.TryGetValue(kv.Key, out s) || s == null || s.Links == null) continue;

                float[] prior = kv.Value;
                bool deadBody = s.BodyState == Sosig.SosigBodyState.Dead;
                int m = Mathf.Min(s.Links.Count, prior.Length);

                for (int l = 0; l < m; l++)
                {
                    SosigLink link = s.Links[l];
                    if (link == null) continue;

                    float integrity = link.m_integrity;
                    // A drop of more than 0.01 counts as a hit. For example, 1.0 falling to 0.6
                    // makes a white mark, and falling to 0.0 makes a red one.
                    if (integrity < prior[l] - 0.01f)
                    {
                        // A hit is a kill if the whole body is dead, the link is left at or below
                        // 0.01 integrity, or the link exploded.
                        bool kill = deadBody || integrity <= 0.01f || link.m_isExploded;
                        _spawnSource = "sosig";
                        Spawn(link.transform.position, kill, now);
                    }

                    // The baseline is updated every tick, so each drop fires once; a shotgun's
                    // several links firing together are merged by Spawn.
                    prior[l] = integrity;
                }
            }
        }

        /// <summary>
        /// Previous-tick snapshot of one encryption target, compared each tick by WatchNodes.
        /// </summary>
        private struct NodeTrack
        {
            public TNH_EncryptionTarget T;
            /// <summary>
            /// Value last read through GameCompat.NodeHits; it keeps the earlier value on ticks
            /// where that read returns false.
            /// </summary>
            public int Hits;
            /// <summary>
            /// Value last read through GameCompat.NodeSubs, with the same keep-on-failed-read rule
            /// as Hits.
            /// </summary>
            public int Subs;

            // Highest tendril value at the last look.
            public float Tendril;

            // Which sub-targets were active at the last look.
            public bool[] Live;

            // Per-sub-target life at the last look (0 where life is not used).
            public float[] Life;

            // The node's remaining damage value at the last look.
            public float DamLeft;

            public TNH_EncryptionTarget_SubTarget[] Comps;
            /// <summary>
            /// Unscaled time before which changes are tracked but never spawn a mark.
            /// </summary>
            public float Settle;

            /// <summary>
            /// Last known position, kept so a kill mark can still be placed after the node object
            /// is destroyed.
            /// </summary>
            public Vector3 Pos;
        }

        // Which sub-targets are active right now. Reuses the buffer when its
        // length fits.
        private static bool[] LiveSubTargs(TNH_EncryptionTarget t, bool[] buffer)
        {
            List<GameObject> targets = t.SubTargs;
            if (targets == null)
            {
                // When SubTargs is null the result is always an empty array, reusing the buffer
                // only if it is already empty.
                if (buffer == null || buffer.Length != 0) return new bool[0];
                return buffer;
            }

            // Reallocates only when the count changed; otherwise the caller's array is overwritten
            // in place.
            if (buffer == null || buffer.Length != targets.Count)
                buffer = new bool[targets.Count];

            for (int i = 0; i < targets.Count; i++)
                buffer[i] = targets[i] != null && targets[i].activeSelf;

            return buffer;
        }

        // Cached: calling GetComponent every tick on every sub-target is
        // wasteful, so the buffer is kept while the sub-target count matches.
        private static TNH_EncryptionTarget_SubTarget[] SubComponents(TNH_EncryptionTarget t, TNH_EncryptionTarget_SubTarget[] buffer)
        {
            List<GameObject> targets = t.SubTargs;
            if (targets == null)
            {
                if (buffer == null || buffer.Length != 0) return new TNH_EncryptionTarget_SubTarget[0];
                return buffer;
            }

            // A buffer of matching length is returned unchanged, so a sub-target replaced without
            // a count change keeps its old component reference.
            if (buffer != null && buffer.Length == targets.Count) return buffer;

            buffer = new TNH_EncryptionTarget_SubTarget[targets.Count];
            for (int i = 0; i < targets.Count; i++)
                buffer[i] = targets[i] != null ? targets[i].GetComponent<TNH_EncryptionTarget_SubTarget>() : null;

            return buffer;
        }

        /// <summary>
        /// Reads each sub-target's life into a buffer parallel to comps; null components and those
        /// that do not use life read 0.
        /// </summary>
        private static float[] SubTargetLife(TNH_EncryptionTarget_SubTarget[] comps, float[] buffer)
        {
            if (comps == null)
            {
                if (buffer == null || buffer.Length != 0) return new float[0];
                return buffer;
            }

            if (buffer == null || buffer.Length != comps.Length)
                buffer = new float[comps.Length];

            for (int i = 0; i < comps.Length; i++)
            {
                TNH_EncryptionTarget_SubTarget c = comps[i];
                // Life is only read where the sub-target uses it.
                buffer[i] = c != null && c.UsesLife ? GameCompat.SubLife(c) : 0f;
            }

            return buffer;
        }

        /// <summary>
        /// Any exception while reaching the manager or hold point yields null, so WatchCore and
        /// CurrentTargets treat it as no hold point.
        /// </summary>
        private static TNH_HoldPoint CurrentHold()
        {
            try
            {
                TNH_Manager m = GM.TNH_Manager;
                return m != null ? m.CurHoldPoint : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only in the Take and StartUp phases; it gates the kill mark for a node that
        /// vanished.
        /// </summary>
        private static bool NodePhaseLive()
        {
            try
            {
                TNH_Manager m = GM.TNH_Manager;
                if (m == null) return false;
                return m.Phase == TNH_Phase.Take || m.Phase == TNH_Phase.StartUp;
            }
            catch { return false; }
        }

        /// <summary>
        /// A throttled rescan adds new nodes from the hold point and the whole scene. The per-tick
        /// pass then compares each tracked node with its snapshot, spawns on hit counts, sub-target
        /// loss, life or damage drops, or a tendril jump, and drops destroyed nodes.
        /// </summary>
        private static void WatchNodes(float now)
        {
            if (now >= _nextNodeRefresh && ScanBudget.Take(0.08f))
            {
                _nextNodeRefresh = now + NodeRefreshSeconds;
                List<TNH_EncryptionTarget> current = CurrentTargets();

                // Also pick up targets elsewhere in the scene, skipping those
                // the hold point already reported.
                TNH_EncryptionTarget[] live = null;
                // A failed scene search is ignored; the hold point's list alone is then used.
                try { live = UnityEngine.Object.FindObjectsOfType<TNH_EncryptionTarget>(); } catch { }
                if (live != null)
                {
                    for (int i = 0; i < live.Length; i++)
                    {
                        TNH_EncryptionTarget node = live[i];
                        if (node == null) continue;

                        bool dup = false;
                        for (int c = 0; c < current.Count; c++)
                            if (current[c] == node) { dup = true; break; }
                        // Adds to _targets, the list CurrentTargets reuses; it is cleared at the
                        // next rescan.
                        if (!dup) current.Add(node);
                    }
                }

                Perf.Note("nodes", current.Count);

                for (int i = 0; i < current.Count; i++)
                {
                    TNH_EncryptionTarget t = current[i];
                    if (t == null) continue;
                    // Nodes already tracked keep their snapshot, so a rescan never resets a
                    // baseline.
                    if (IndexOfNode(t) >= 0) continue;

                    NodeTrack track;
                    track.T = t;
                    int th, ts;
                    // A failed read starts the count at 0, so a read that succeeds later cannot
                    // look like a decrease.
                    track.Hits = GameCompat.NodeHits(t, out th) ? th : 0;
                    track.Subs = GameCompat.NodeSubs(t, out ts) ? ts : 0;
                    track.Tendril = TendrilPeak(t);
                    track.Comps = SubComponents(t, null);
                    track.Live = LiveSubTargs(t, null);
                    track.Life = SubTargetLife(track.Comps, null);
                    track.DamLeft = GameCompat.NodeDamLeft(t);
                    // Changes right after the node appears are ignored.
                    track.Settle = now + 0.35f;               // settle after activation
                    track.Pos = t.transform.position;
                    _nodes.Add(track);
                }
            }

            // Nodes that vanished while they still had hits or sub-targets
            // left were destroyed; count them and remember where.
            int firedOnWipe = 0; Vector3 wipePos = Vector3.zero;
            for (int i = 0; i < _nodes.Count; i++)
            {
                NodeTrack track = _nodes[i];
                TNH_EncryptionTarget t = track.T;

                // A destroyed node is counted as wiped only if it still had sub-targets or hits
                // left and its settle time had passed.
                if (t == null)
                {
                    if ((track.Subs > 0 || track.Hits > 0) && now >= track.Settle) { firedOnWipe++; wipePos = track.Pos; }
                    _nodes.RemoveAt(i);
                    i--;
                    continue;
                }

                int hits, subs;
                // A failed read reuses the stored value, so it never counts as a decrease.
                int nextHits = GameCompat.NodeHits(t, out hits) ? hits : track.Hits;
                int nextSubs = GameCompat.NodeSubs(t, out subs) ? subs : track.Subs;
                float nextTendril = TendrilPeak(t);

                // Where the hit landed, when a sub-target can be pinned down.
                bool hasSub = false;
                Vector3 where = Vector3.zero;

                track.Comps = SubComponents(t, track.Comps);
                // A fresh array each tick, because track.Live still holds the previous tick's
                // array and the comparison below needs both.
                bool[] liveNow = LiveSubTargs(t, null);
                float[] lifeNow = SubTargetLife(track.Comps, null);
                float damNow = GameCompat.NodeDamLeft(t);

                // A sub-target that was active and is now gone.
                if (track.Live != null && t.SubTargs != null)
                {
                    int m = Mathf.Min(Mathf.Min(track.Live.Length, liveNow.Length), t.SubTargs.Count);
                    for (int s = 0; s < m; s++)
                    {
                        // The first sub-target that was active last tick and inactive now gives
                        // the mark its position.
                        if (!track.Live[s] || liveNow[s]) continue;
                        GameObject g = t.SubTargs[s];
                        if (g == null) continue;
                        where = g.transform.position;
                        hasSub = true;
                        break;
                    }
                }

                // A sub-target that lost life.
                bool lifeLost = false;
                if (track.Life != null && lifeNow != null && t.SubTargs != null)
                {
                    int m = Mathf.Min(Mathf.Min(track.Life.Length, lifeNow.Length), t.SubTargs.Count);
                    for (int s = 0; s < m; s++)
                    {
                        // NaN life on either side skips that sub-target instead of comparing with
                        // it.
                        if (float.IsNaN(lifeNow[s]) || float.IsNaN(track.Life[s])) continue;
                        if (lifeNow[s] >= track.Life[s] - 0.01f) continue;
                        lifeLost = true;
                        GameObject pip = t.SubTargs[s];
                        // A position from a vanished sub-target takes priority; a life loss only
                        // sets the position when none was found.
                        if (!hasSub && pip != null) { where = pip.transform.position; hasSub = true; } // front-most only
                        break;
                    }
                }

                // Only nodes flagged UsesDamagePerHit report damage this way, so other nodes never
                // fire on it.
                bool damLost = damNow < track.DamLeft - 0.01f && t.UsesDamagePerHit;

                // The tendril case fires when the peak rises from below 0.5 to above 0.9, for
                // example 0.3 to 0.95; 0.6 to 0.95 does not.
                if ((nextSubs < track.Subs || nextHits < track.Hits || lifeLost || damLost || (nextTendril > 0.9f && track.Tendril < 0.5f)) && now >= track.Settle)
                {
                    Vector3 at = hasSub ? where : t.transform.position;
                    _spawnSource = "node";
                    // Red when the hit left no sub-targets or no hits, for example 1 sub-target
                    // dropping to 0.
                    bool restored = nextSubs <= 0 || nextHits <= 0;
                    Spawn(at, kill: restored, now);
                }

                // Snapshot is refreshed every tick, even while settling, so the first check after
                // settling compares with recent values.
                track.Hits = nextHits;
                track.Subs = nextSubs;
                track.Tendril = nextTendril;
                track.Live = liveNow;
                track.Life = lifeNow;
                track.DamLeft = damNow;
                track.Pos = t.transform.position;
                _nodes[i] = track;
            }

            // A single destroyed node during a live phase gets a kill mark at
            // its last position.
            if (firedOnWipe == 1 && NodePhaseLive()) { _spawnSource = "node"; Spawn(wipePos, true, now); }
        }

        /// <summary>
        /// One pooled slot. Born is in unscaled seconds, and Kill selects the red colour.
        /// </summary>
        private struct Mark
        {
            public bool Live;
            public Vector3 Pos;
            public float Born;
            public bool Kill;
            public GameObject Go;
            public Material Mat;
        }

        /// <summary>
        /// Linear search by reference, fine for the few nodes a hold point has.
        /// </summary>
        private static int IndexOfNode(TNH_EncryptionTarget t)
        {
            for (int i = 0; i < _nodes.Count; i++)
                if (_nodes[i].T == t) return i;
            return -1;
        }

        /// <summary>
        /// Highest entry in TendrilFloats, or 0 for a null or empty list.
        /// </summary>
        private static float TendrilPeak(TNH_EncryptionTarget t)
        {
            List<float> floats = t.TendrilFloats;
            if (floats == null) return 0f;

            float peak = 0f;
            for (int i = 0; i < floats.Count; i++)
                if (floats[i] > peak) peak = floats[i];
            return peak;
        }

        /// <summary>
        /// Watches the current hold point's system core and marks any health drop of more than
        /// 0.01. The first tick with a new core only records a baseline and starts a 0.4 s settle
        /// period.
        /// </summary>
        private static void WatchCore(float now)
        {
            TNH_HoldPointSystemCore core = GameCompat.SystemCore(CurrentHold());

            // Losing the core clears the baseline, so a returning or new core is armed afresh.
            if (core == null) { _core = null; _coreHealth = float.NaN; return; }

            if (core != _core)
            {
                // A new core: arm, and never fire on arrival.
                _core = core;
                _coreHealth = GameCompat.CoreHealth(core);
                _coreSettle = now + 0.4f;
                return;
            }

            float health = GameCompat.CoreHealth(core);
            // A failed health read leaves the stored baseline alone for the next tick.
            if (float.IsNaN(health)) return;

            // Core centre when set, else the transform.
            Vector3 at = core.NodeCenter != null ? core.NodeCenter.position : core.transform.position;

            if (now >= _coreSettle && !float.IsNaN(_coreHealth) && health < _coreHealth - 0.01f)
            {
                // A kill is either the core switching to Disabled or its health reaching 0.01 or
                // below.
                bool kill = core.Mode == TNH_HoldPointSystemCore.SystemCoreMode.Disabled || health <= 0.01f;
                _spawnSource = "core";
                Spawn(at, kill, now);
            }

            _coreHealth = health;
        }

        // The current hold point's targets, in a reused list.
        private static List<TNH_EncryptionTarget> CurrentTargets()
        {
            // Cleared each call; WatchNodes then appends scene finds to the same list.
            _targets.Clear();

            TNH_HoldPoint hold = CurrentHold();
            if (hold != null)
            {
                List<TNH_EncryptionTarget> fromGame = GameCompat.HoldTargets(hold);
                if (fromGame != null)
                    for (int i = 0; i < fromGame.Count; i++)
                        if (fromGame[i] != null) _targets.Add(fromGame[i]);
            }

            return _targets;
        }

        // ---------------------------------------------------------------

        private static void Spawn(Vector3 pos, bool kill, float now)
        {
            // How many marks came from each source.
            Perf.Tally("mk/" + _spawnSource);

            // Coalesce. A kill merges into a nearby hit and upgrades it.
            for (int i = 0; i < PoolSize; i++)
            {
                // Copied for the checks; the upgrade writes through _marks[i] so it reaches the
                // stored slot.
                Mark m = _marks[i];
                if (!m.Live) continue;
                if (m.Kill && !kill) continue;                       // never downgrade red to white
                if ((m.Pos - pos).sqrMagnitude > MergeDistance * MergeDistance) continue;
                if (now - m.Born > MergeSeconds) continue;               // only merge a multi-pellet double-fire
                // The merged mark keeps its birth time, so a merge does not extend its life.
                if (kill) _marks[i].Kill = true;
                return;
            }

            // Find a free slot, else steal the oldest.
            int slot = -1;
            // The first slot that is not live wins.
            for (int i = 0; i < PoolSize; i++)
            {
                if (!_marks[i].Live) { slot = i; break; }
            }

            if (slot < 0)
            {
                // The oldest is the one with the smallest Born; every slot is live here, so one is
                // always chosen.
                float oldest = float.MaxValue;
                for (int i = 0; i < PoolSize; i++)
                {
                    if (_marks[i].Born < oldest) { oldest = _marks[i].Born; slot = i; }
                }
            }

            // Reused slots restart their fade and punch-in from this time.
            _marks[slot].Live = true;
            _marks[slot].Pos = pos;
            _marks[slot].Born = now;
            _marks[slot].Kill = kill;
            if (_marks[slot].Go != null) _marks[slot].Go.SetActive(true);
        }

        /// <summary>
        /// For each live mark, age is the fraction of its life used. It is expired at 1; otherwise
        /// it is placed at its hit point, turned toward the head, scaled with distance and faded.
        /// Without a head position rotation is left unchanged and distance counts as 1 m.
        /// </summary>
        private static void Advance(float now)
        {
            Vector3 head = Vector3.zero;
            bool haveHead = false;
            try
            {
                // Any failure reading the player's head only stops facing and distance scaling for
                // this tick.
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (body != null && body.Head != null)
                {
                    head = body.Head.position;
                    haveHead = true;
                }
            }
            catch { }

            for (int i = 0; i < PoolSize; i++)
            {
                Mark m = _marks[i];
                if (!m.Live) continue;

                // For example, with a 0.4 s life a mark 0.2 s old has age 0.5.
                float age = (now - m.Born) / _lifeSeconds;
                if (age >= 1f)
                {
                    m.Live = false;
                    _marks[i].Live = false;
                    if (m.Go != null) m.Go.SetActive(false);
                    continue;
                }
                if (m.Go == null) continue;

                Transform tr = m.Go.transform;
                // The hit position is fixed, so a mark stays where the shot landed even if the
                // target moves.
                tr.position = m.Pos;

                // Face the player's head.
                if (haveHead && (m.Pos - head).sqrMagnitude > 0.000001f)
                {
                    tr.rotation = Quaternion.LookRotation(m.Pos - head, Vector3.up);
                }

                // Unlike facing, distance also changes the mark's size, so the fallback 1 m gives
                // the configured size unchanged.
                float dist = haveHead ? Vector3.Distance(m.Pos, head) : 1f;

                // Constant angular size, clamped at near and far distances.
                float size = _sizeMetres * Mathf.Clamp(dist, 0.25f, 5000f);

                // Slight punch-in over the first 15 % of its life.
                if (age < 0.15f) size *= 0.75f + (age / 0.15f) * 0.25f;

                // Example: 2 m away at 0.045 m gives 0.09. At age 0.075 the punch-in factor is
                // 0.875, giving about 0.079.
                tr.localScale = new Vector3(size, size, size);

                // Flat hold, then fade.
                if (m.Mat != null && m.Mat.HasProperty("_Color"))
                {
                    Color32 c = m.Kill ? _killColor : _hitColor;
                    // Full alpha until age 0.6, then linear to 0 at age 1. For example, age 0.8
                    // gives alpha 0.5.
                    float alpha = age < 0.6f ? 1f : 1f - ((age - 0.6f) / 0.4f);
                    // Set on this slot's own material, so other marks keep their own colour and
                    // alpha.
                    m.Mat.SetColor("_Color", new Color(c.r / 255f, c.g / 255f, c.b / 255f, alpha));
                }
            }
        }
    }
}
