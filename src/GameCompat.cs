/*
 * The tolerant reads of game fields that not every build of the game has. Each field is looked up
 * once by name (public or not) and cached; a field this build lacks reads as missing, and a
 * missing field, a null owner or a read that throws gives the caller a safe value instead.
 */
namespace Dravirix.H3UD
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using FistVR;

    internal static class GameCompat
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static readonly FieldInfo _startingFuel = Find(typeof(FVRFireArmMagazine), "m_startingFuel");
        private static readonly FieldInfo _hitsLeft = Find(typeof(TNH_EncryptionTarget), "m_hitsLeft");
        private static readonly FieldInfo _subsLeft = Find(typeof(TNH_EncryptionTarget), "m_subTargetsLeft");
        private static readonly FieldInfo _damLeft = Find(typeof(TNH_EncryptionTarget), "m_damageLeft");
        private static readonly FieldInfo _subLife = Find(typeof(TNH_EncryptionTarget_SubTarget), "m_life");
        private static readonly FieldInfo _core = Find(typeof(TNH_HoldPoint), "m_systemCore");
        private static readonly FieldInfo _coreHealth = Find(typeof(TNH_HoldPointSystemCore), "m_health");
        private static readonly FieldInfo _targets = Find(typeof(TNH_HoldPoint), "m_activeTargets");

        // The belt data's class is read from the object itself; cached for the last type seen.
        private static Type _beltType;
        private static FieldInfo _beltRounds;

        // The sandbox phase only exists in some builds, so it is found by name.
        private static readonly bool _hasSandbox = Enum.IsDefined(typeof(TNH_Phase), "HoldBreachless");
        private static readonly TNH_Phase _sandbox = _hasSandbox
            ? (TNH_Phase)Enum.Parse(typeof(TNH_Phase), "HoldBreachless") : default(TNH_Phase);

        // Does this build's magazines carry a full-tank value?
        public static bool HasStartingFuel { get { return _startingFuel != null; } }

        // The full-tank value; 0 when missing or unreadable.
        public static float StartingFuel(FVRFireArmMagazine mag)
        {
            if (mag == null) return 0f;
            float v = ReadFloat(_startingFuel, mag);
            return float.IsNaN(v) ? 0f : v;
        }

        // Rounds on the gun's belt; false without belt data or when the read fails.
        public static bool BeltRounds(object beltDD, out int n)
        {
            n = 0;
            if (beltDD == null) return false;
            Type t = beltDD.GetType();
            if (t != _beltType)
            {
                _beltType = t;
                _beltRounds = Find(t, "NumRoundsOnBelt");
            }
            return ReadInt(_beltRounds, beltDD, out n);
        }

        public static bool IsSandbox(TNH_Phase p)
        {
            return _hasSandbox && p == _sandbox;
        }

        public static bool NodeHits(TNH_EncryptionTarget t, out int n)
        {
            n = 0;
            return t != null && ReadInt(_hitsLeft, t, out n);
        }

        public static bool NodeSubs(TNH_EncryptionTarget t, out int n)
        {
            n = 0;
            return t != null && ReadInt(_subsLeft, t, out n);
        }

        // NaN when unreadable: NaN never compares lower, so a failed read cannot pass for damage.
        public static float NodeDamLeft(TNH_EncryptionTarget t)
        {
            return t != null ? ReadFloat(_damLeft, t) : float.NaN;
        }

        // NaN when unreadable; HitMarks skips NaN.
        public static float SubLife(TNH_EncryptionTarget_SubTarget c)
        {
            return c != null ? ReadFloat(_subLife, c) : float.NaN;
        }

        public static TNH_HoldPointSystemCore SystemCore(TNH_HoldPoint hold)
        {
            if (hold == null) return null;
            return Read(_core, hold) as TNH_HoldPointSystemCore;
        }

        public static float CoreHealth(TNH_HoldPointSystemCore core)
        {
            return core != null ? ReadFloat(_coreHealth, core) : float.NaN;
        }

        public static List<TNH_EncryptionTarget> HoldTargets(TNH_HoldPoint hold)
        {
            if (hold == null) return null;
            return Read(_targets, hold) as List<TNH_EncryptionTarget>;
        }

        // ---------------------------------------------------------------

        // The named instance field on t or a base class, or null when this build has none.
        internal static FieldInfo Find(Type t, string name)
        {
            try
            {
                for (; t != null; t = t.BaseType)
                {
                    FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                    if (f != null) return f;
                }
            }
            catch { }
            return null;
        }

        // The field's value, or null when the field is missing or the read throws.
        internal static object Read(FieldInfo f, object owner)
        {
            if (f == null || owner == null) return null;
            try { return f.GetValue(owner); }
            catch { return null; }
        }

        internal static float ReadFloat(FieldInfo f, object owner)
        {
            object v = Read(f, owner);
            if (v == null) return float.NaN;
            try { return Convert.ToSingle(v); }
            catch { return float.NaN; }
        }

        internal static bool ReadInt(FieldInfo f, object owner, out int n)
        {
            n = 0;
            object v = Read(f, owner);
            if (v == null) return false;
            try { n = Convert.ToInt32(v); return true; }
            catch { return false; }
        }
    }
}
