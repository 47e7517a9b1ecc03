// Stand-in for the Unity engine (UnityEngine): colliders and the two physics queries the plug-in makes.
// Not the engine; every collider is an axis-aligned box of `size` centred on its transform's position,
// and every object is on layer 0.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public Vector3 size = Vector3.one;

        // Colliders that take part in queries: live, on an active object.
        internal static List<Collider> Active()
        {
            List<Collider> list = new List<Collider>();
            List<Object> live = Object.s_live;
            for (int i = 0; i < live.Count; i++)
            {
                Collider c = live[i] as Collider;
                if (c != null && !c.m_destroyed && c.gameObject.activeInHierarchy) list.Add(c);
            }
            return list;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        internal Vector3 m_point;
        internal float m_distance;

        public Collider collider { get { return m_collider; } }
        public Vector3 point { get { return m_point; } }
    }

    public static class Physics
    {
        // Boxes that touch the sphere, in creation order, up to results.Length.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if ((layerMask & 1) == 0) return 0;
            List<Collider> all = Collider.Active();
            int n = 0;
            for (int i = 0; i < all.Count && n < results.Length; i++)
            {
                Vector3 c = all[i].transform.position, h = all[i].size * 0.5f;
                float dx = Math.Max(Math.Abs(position.x - c.x) - Math.Abs(h.x), 0f);
                float dy = Math.Max(Math.Abs(position.y - c.y) - Math.Abs(h.y), 0f);
                float dz = Math.Max(Math.Abs(position.z - c.z) - Math.Abs(h.z), 0f);
                if (dx * dx + dy * dy + dz * dz <= radius * radius) results[n++] = all[i];
            }
            return n;
        }

        // Boxes the ray enters within maxDistance, nearest first, up to results.Length. As in the
        // engine, a box that contains the origin is not hit.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            if ((layerMask & 1) == 0 || d.sqrMagnitude == 0f) return 0;
            List<Collider> all = Collider.Active();
            List<RaycastHit> hits = new List<RaycastHit>();
            for (int i = 0; i < all.Count; i++)
            {
                Vector3 c = all[i].transform.position, h = all[i].size * 0.5f;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                if (!Slab(origin.x, d.x, c.x, Math.Abs(h.x), ref tmin, ref tmax)) continue;
                if (!Slab(origin.y, d.y, c.y, Math.Abs(h.y), ref tmin, ref tmax)) continue;
                if (!Slab(origin.z, d.z, c.z, Math.Abs(h.z), ref tmin, ref tmax)) continue;
                if (tmin > tmax || tmin < 0f || tmin > maxDistance) continue;
                RaycastHit hit = new RaycastHit();
                hit.m_collider = all[i];
                hit.m_point = origin + d * tmin;
                hit.m_distance = tmin;
                hits.Add(hit);
            }
            hits.Sort(delegate(RaycastHit a, RaycastHit b) { return a.m_distance.CompareTo(b.m_distance); });
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Narrows [tmin, tmax] to where the ray is between the two planes of one axis.
        private static bool Slab(float o, float d, float centre, float half, ref float tmin, ref float tmax)
        {
            float lo = centre - half, hi = centre + half;
            if (d == 0f) return o >= lo && o <= hi;
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            return true;
        }
    }
}
