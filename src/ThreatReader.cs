/*
 * Finds the lit grenades near the player for the grenade panel. Three kinds of grenade are listed
 * with FindObjectsOfType, one kind per scan in turn; the scans are spaced ScanSeconds apart and
 * each also needs ScanBudget.Take. Refresh runs every frame: after any due scan it rebuilds Current
 * from the grenades listed so far that are still alive, lit and within the near limit of the
 * head. While off, nothing is scanned and Current stays empty.
 */
namespace Dravirix.H3UD
{
    using System;
    using System.Collections.Generic;
    using FistVR;
    using UnityEngine;

    // One live grenade near the player: world position and metres from the head.
    internal struct Threat
    {
        public Vector3 Pos;
        public float Dist;
    }

    // A grenade in the grenade panel's space, filled by GrenadePart.
    internal struct ThreatDot
    {
        public Vector3 Local;
        public float Dist;
    }

    internal static class ThreatReader
    {
        // Delay between scans; set by ResolveSettings from ScanMs.
        internal static float ScanSeconds = 0.2f;

        private static bool _on;
        private static float _nearMetres = 8f;
        private static float _dangerMetres = 2.5f;

        // Which kind the next scan lists: 0 pinned, 1 capped, 2 sosig grenades.
        private static int _turn;
        private static float _nextScan;
        private static bool _reported;

        // Perf names, one per kind.
        private static readonly string[] ScanNames = { "pinned-scan", "capped-scan", "sosgren-scan" };

        // The grenades each kind's last scan listed. Destroyed ones read as null until that kind is
        // listed again.
        private static readonly List<PinnedGrenade> _pinned = new List<PinnedGrenade>();
        private static readonly List<FVRCappedGrenade> _capped = new List<FVRCappedGrenade>();
        private static readonly List<SosigWeapon> _thrown = new List<SosigWeapon>();
        private static readonly List<Threat> _current = new List<Threat>();

        // Never null; rebuilt by every Refresh.
        public static List<Threat> Current { get { return _current; } }

        public static float DangerMetres { get { return _dangerMetres; } }

        // Called every frame with the raw centimetre settings.
        internal static void Configure(bool on, float nearCm, float dangerCm)
        {
            _nearMetres = Mathf.Max(0f, nearCm) / 100f;
            _dangerMetres = Mathf.Max(0f, dangerCm) / 100f;
            if (_on && !on)
            {
                // Turned off: drop everything, so nothing stale comes back when turned on again.
                _pinned.Clear();
                _capped.Clear();
                _thrown.Clear();
            }
            _on = on;
            if (!on) _current.Clear();
        }

        internal static void Refresh()
        {
            _current.Clear();
            if (!_on) return;
            try
            {
                // Scans are only worth their cost while there is a head to measure from.
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (body == null || body.Head == null) return;

                float now = Time.unscaledTime;
                if (now >= _nextScan && ScanBudget.Take(0.08f))
                {
                    _nextScan = now + ScanSeconds;
                    Scan(_turn);
                    _turn = (_turn + 1) % 3;
                }

                Vector3 head = body.Head.position;
                for (int i = 0; i < _pinned.Count; i++)
                {
                    PinnedGrenade g = _pinned[i];
                    if (g != null && g.m_isLit) Add(g.transform.position, head);
                }
                for (int i = 0; i < _capped.Count; i++)
                {
                    FVRCappedGrenade g = _capped[i];
                    if (g != null && g.m_isLit) Add(g.transform.position, head);
                }
                for (int i = 0; i < _thrown.Count; i++)
                {
                    SosigWeapon g = _thrown[i];
                    if (g != null && g.m_isLit) Add(g.transform.position, head);
                }
            }
            catch (Exception ex)
            {
                // Logged once; the rest of the frame goes on, with no grenades shown this frame.
                _current.Clear();
                if (!_reported)
                {
                    _reported = true;
                    if (H3udPlugin.Log != null) H3udPlugin.Log.LogError("grenade scan failed - " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        // Lists one kind of grenade, replacing that kind's previous list.
        private static void Scan(int kind)
        {
            Perf.Start();
            int found = 0;
            if (kind == 0)
            {
                _pinned.Clear();
                PinnedGrenade[] all = UnityEngine.Object.FindObjectsOfType<PinnedGrenade>();
                if (all != null) _pinned.AddRange(all);
                found = _pinned.Count;
            }
            else if (kind == 1)
            {
                _capped.Clear();
                FVRCappedGrenade[] all = UnityEngine.Object.FindObjectsOfType<FVRCappedGrenade>();
                if (all != null) _capped.AddRange(all);
                found = _capped.Count;
            }
            else
            {
                // Only the sosigs' weapons of the grenade type; guns and blades are left out.
                _thrown.Clear();
                SosigWeapon[] all = UnityEngine.Object.FindObjectsOfType<SosigWeapon>();
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && all[i].Type == SosigWeaponType.Grenade) _thrown.Add(all[i]);
                found = _thrown.Count;
            }
            Perf.Stop(ScanNames[kind], found);
        }

        // Keeps a grenade within the near limit, e.g. 5 m away with NearCm 800.
        private static void Add(Vector3 pos, Vector3 head)
        {
            float d = Vector3.Distance(pos, head);
            if (d > _nearMetres) return;
            Threat t;
            t.Pos = pos;
            t.Dist = d;
            _current.Add(t);
        }
    }
}
