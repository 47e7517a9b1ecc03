/*
 * Builds one HudSnapshot per call from live game state: player health, the firearm in hand and its
 * rounds, the reserve ammunition or fuel around the player, any ammo or other item in hand, Take
 * and Hold progress with compass markers, and the view heading. Collect runs these steps in a
 * fixed order because the reserve count and the held-ammo fit check read weapon fields written
 * earlier in the same snapshot. Static caches keyed on Time.unscaledTime throttle the costly scene
 * and hierarchy searches, and a per-frame instance-ID set stops one object from being counted
 * twice. Any exception ends the pass early and returns the partly filled snapshot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FistVR;
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Polls the game once per frame and flattens everything the HUD shows into plain
    /// data. TNH state is read only when a TNH manager is present.
    /// </summary>
    internal static class HudData
    {
        // Room for the hold point plus up to 7 active supply points.
        private const int MaxMarkers = 8;

        /// <summary>
        /// One array is shared by every snapshot Collect returns, so the next Collect overwrites
        /// the markers of the previous one. Only the first MarkerCount entries belong to the
        /// current frame; later slots keep stale data.
        /// </summary>
        private static HudMarker[] _markers = new HudMarker[MaxMarkers];
        /// <summary>
        /// Set by the first caught failure and never cleared here, so every later failure in
        /// Collect is silent.
        /// </summary>
        private static bool _warned;

        // Hand components cached per side, refreshed at most once a second.
        private static readonly Transform[] _handT = new Transform[2];
        /// <summary>
        /// Index 0 holds the right hand and index 1 the left, matching the index Hand picks.
        /// </summary>
        private static readonly FVRViveHand[] _handC = new FVRViveHand[2];
        /// <summary>
        /// One timer covers both sides, so a refresh for either hand restarts the one-second window
        /// for both.
        /// </summary>
        private static float _handNext;

        /// <summary>
        /// _cylGun and _cylCache form a one-entry cache. A null lookup result is cached as well, so
        /// a weapon with no cylinder is not searched again while it stays the last weapon asked
        /// about.
        /// </summary>
        private static FVRFireArm _cylGun;
        private static RevolverCylinder _cylCache;

        /// <summary>
        /// Every quickbelt slot found under the player body, inactive ones included. CollectReserve
        /// refreshes it once a second, and LogFuelSweep fills it if it is still null.
        /// </summary>
        private static FVRQuickBeltSlot[] _slotCache;
        private static float _slotNext;

        /// <summary>
        /// Radius in metres around the head for loose fuel tanks. A value of 0.01 or less turns the
        /// search off and empties _fuelList.
        /// </summary>
        internal static float FuelScanRadius;
        /// <summary>
        /// _fuelList is rebuilt at most once a second. Between rebuilds the same tanks are counted
        /// again, even if they have since moved out of range.
        /// </summary>
        private static float _fuelNext;
        private static readonly List<FVRFireArmMagazine> _fuelList = new List<FVRFireArmMagazine>();

        /// <summary>
        /// Maximum age, in seconds, of _nearList before CollectReserve searches the whole scene
        /// again.
        /// </summary>
        internal static float NearRefreshSeconds = 0.4f;
        private static readonly List<FVRPhysicalObject> _nearList = new List<FVRPhysicalObject>();
        private static float _nearNext;
        private static FVRFireArm _nearWeapon;
        /// <summary>
        /// Starting at -1 ensures the first call with any usable radius (above 0.01) differs by
        /// more than 0.001 and rebuilds the list.
        /// </summary>
        private static float _nearRadius = -1f;

        /// <summary>
        /// Instance IDs already seen in the current reserve pass. CollectReserve clears it first,
        /// so an object reachable through several routes (quickbelt list, slot scan, body scan,
        /// hand, near list) adds to the totals once.
        /// </summary>
        private static readonly HashSet<int> _seen = new HashSet<int>();

        /// <summary>
        /// _nextHeightLog and _nextFuelLog are unscaled-time deadlines that throttle the two debug
        /// logs. _lastLoggedWeapon and _lastNextLog suppress repeats until the weapon or the chosen
        /// barrel and class change.
        /// </summary>
        private static float _nextHeightLog;
        private static float _nextFuelLog;
        private static int _lastLoggedWeapon = -1;
        private static string _lastNextLog = "";

        /// <summary>
        /// scanRadiusMetres only affects the near-object part of the reserve count. Holding no
        /// firearm leaves the reserve at zero whatever the radius.
        /// </summary>
        public static HudSnapshot Collect(float scanRadiusMetres)
        {
            // Each call starts from a default snapshot, so every field not written below keeps its
            // zero or false value.
            var s = new HudSnapshot();
            s.Markers = _markers;
            s.MarkerCount = 0;
            try
            {
                CollectBody(ref s);

                // Resolved once per frame and passed to both weapon and reserve collection, so
                // both work on the same firearm.
                FVRFireArm fa = HeldFireArm();
                FireArmRoundType roundType;
                // Must run before CollectReserve, which reads WeaponOk, WeaponChambers, IsFuel and
                // WeaponMagType from s along with the round type returned here.
                CollectWeapon(ref s, fa, out roundType);
                CollectReserve(ref s, fa, roundType, scanRadiusMetres);
                // Runs after the reserve pass so the log shows this frame's ReserveFuelPercent and
                // ReserveMags.
                if (s.IsFuel) LogFuelSweep(s);

                // Held ammo and held item go into their own scratch snapshots. Only the one that
                // wins the panel is copied into s.
                HudSnapshot ammo = new HudSnapshot();
                float ammoDist = float.MaxValue;
                // CollectHeldAmmo sets ammoDist to float.MaxValue when nothing qualifies, so an
                // absent candidate never wins a distance comparison.
                bool haveAmmo = CollectHeldAmmo(ref ammo, out ammoDist);

                HudSnapshot item = new HudSnapshot();
                float itemDist = float.MaxValue;
                bool haveItem = CollectHeldItem(ref item, out itemDist);

                // The panel shows the thing closest to the head first: weapon, ammo or item.
                float weaponDist = fa == null ? float.MaxValue : HeadDistance(fa.transform);
                // Example: the weapon is 0.6 m from the head, a magazine in the other hand is 0.4
                // m away and there is no item. The weapon fails the distance test, the ammo wins,
                // and owner is 1.
                int owner = PanelOwner(s.WeaponOk, weaponDist, haveAmmo, ammoDist, haveItem, itemDist);
                // AdoptHeld also checks whether the ammo fits, using the weapon fields already in
                // s.
                if (owner == 1) AdoptHeld(ref s, ammo);
                else if (owner == 2)
                {
                    // The item counts as shown only when a name was found. The copied kind,
                    // feature and extra strings can be empty.
                    s.HeldItemOk = !string.IsNullOrEmpty(item.HeldItemName);
                    s.HeldItemName = item.HeldItemName;
                    s.HeldItemKind = item.HeldItemKind;
                    s.HeldItemFeature = item.HeldItemFeature;
                    s.HeldItemExtra = item.HeldItemExtra;
                }

                CollectTnh(ref s);
                CollectHeading(ref s);
            }
            catch (Exception e)
            {
                // The snapshot still goes back to the caller with whatever was filled before the
                // throw. For example, health may be present while TNH data and heading are
                // missing.
                if (!_warned)
                {
                    _warned = true;
                    H3udPlugin.Log.LogWarning("HUD data read failed (reported once): " + e.Message);
                }
            }
            return s;
        }

        // Returns 0 = weapon, 1 = held ammo, 2 = held item.
        internal static int PanelOwner(bool weaponOk, float weaponDist, bool ammoOk, float ammoDist, bool itemOk, float itemDist)
        {
            // A tie in distance goes to the weapon, because both tests use <=.
            if (weaponOk && weaponDist <= ammoDist && weaponDist <= itemDist) return 0;
            // If no item was found, itemDist is float.MaxValue, so any valid ammo wins here.
            if (ammoOk && ammoDist <= itemDist) return 1;
            if (itemOk) return 2;
            // Covers valid ammo farther than an itemDist whose item flag is false.
            if (ammoOk) return 1;
            // Also returned when nothing is valid. Callers then see WeaponOk false, HeldAmmoOk
            // false and HeldItemOk false.
            return 0;
        }

        private static void CollectBody(ref HudSnapshot s)
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null) return;
            s.BodyOk = true;
            s.Health = body.Health;
            // Falls back to 100 when the starting health is zero or negative, so MaxHealth is
            // always positive.
            s.MaxHealth = body.m_startingHealth > 0f ? body.m_startingHealth : 100f;
        }

        // A proxy round is an extra round carried by the same object (FVRFireArmRound.ProxyRounds).
        private static int StackSize(FVRFireArmRound round)
        {
            // The object itself counts as one round. Example: a round carrying 4 proxy rounds
            // gives 5.
            int n = 1;
            // If reading the proxies throws, the error is dropped and the result stays at 1.
            try { if (round.ProxyRounds != null) n += round.ProxyRounds.Count; } catch { }
            return n;
        }

        private static FVRViveHand Hand(bool right)
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null) return null;
            Transform t = right ? body.RightHand : body.LeftHand;
            if (t == null) return null;
            // 0 is the right hand and 1 the left, the same layout as _handT and _handC.
            int i = right ? 0 : 1;
            float now = Time.unscaledTime;
            // The cache is used only while the timer is running, the hand transform is the same
            // object and the cached component is not null. A missing component is therefore looked
            // up again on the next call.
            if (now < _handNext && t == _handT[i] && _handC[i] != null) return _handC[i];
            _handT[i] = t;
            // Can be null if the transform has no FVRViveHand. FireArmIn and the held-ammo and
            // held-item steps all treat a null hand as empty.
            _handC[i] = t.GetComponent<FVRViveHand>();
            _handNext = now + 1f;
            return _handC[i];
        }

        // With a weapon in each hand, the one closest to the gaze wins; a tie keeps the right.
        public static FVRFireArm HeldFireArm()
        {
            FVRFireArm a = FireArmIn(true), b = FireArmIn(false);
            if (a == null) return b;
            if (b == null) return a;
            // One firearm gripped by both hands comes back as itself without scoring.
            if (a == b) return a;
            // Example: scores 0.9 for the right weapon and 0.9 for the left is not greater, so the
            // right one (a) is returned. With 0.95 for the left, the left one wins.
            return AimScore(b) > AimScore(a) ? b : a;
        }

        private static float AimScore(FVRFireArm fa)
        {
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (body == null || body.Head == null) return 0f;
                Vector3 head = body.Head.position;
                Vector3 toGun = fa.transform.position - head;
                // A gun within 1 cm of the head has no usable direction, so it scores 0 instead of
                // normalising a near-zero vector.
                if (toGun.sqrMagnitude < 0.0001f) return 0f;
                // Cosine of the angle between the head's forward vector and the line to the gun: 1
                // dead ahead, 0 to the side, negative behind. Any exception gives 0.
                return Vector3.Dot(toGun.normalized, body.Head.forward);
            }
            catch { return 0f; }
        }

        private static FVRFireArm FireArmIn(bool right)
        {
            FVRViveHand h = Hand(right);
            if (h == null || h.CurrentInteractable == null) return null;
            // The cast gives null for any interactable that is not a firearm, such as a magazine
            // or a tool.
            return h.CurrentInteractable as FVRFireArm;
        }

        private static void CollectWeapon(ref HudSnapshot s, FVRFireArm fa, out FireArmRoundType roundType)
        {
            // With no firearm the round type stays at its default, and CollectReserve returns
            // early because WeaponOk is false.
            roundType = default(FireArmRoundType);
            if (fa == null) return;

            s.WeaponOk = true;
            roundType = fa.RoundType;
            s.WeaponRoundType = fa.RoundType;
            s.WeaponMagType = fa.MagazineType;
            s.WeaponClipType = fa.ClipType;
            s.WeaponName = WeaponName(fa);
            FVRFireArm leftFa = FireArmIn(true), rightFa = FireArmIn(false);
            // Two weapons needs two different firearm objects. A single firearm held with both
            // hands is one weapon.
            bool two = leftFa != null && rightFa != null && leftFa != rightFa;
            s.TwoWeapons = two;
            s.HandTag = two && fa == rightFa ? 1 : 0;

            if (fa.Magazine != null)
            {
                s.HasMag = true;
                // Raw counts from the inserted magazine. A fuel tank also reports these, but the
                // HUD reads FuelPercent for it.
                s.MagRounds = fa.Magazine.m_numRounds;
                s.MagCapacity = fa.Magazine.m_capacity;
                // A fuel weapon's tank is its magazine.
                if (IsFuelMag(fa.Magazine))
                {
                    s.IsFuel = true;
                    s.FuelPercent = FuelPercentOf(fa.Magazine);
                }
            }
            if (fa.Clip != null)
            {
                s.HasClip = true;
                s.ClipRounds = fa.Clip.m_numRounds;
                s.ClipCapacity = fa.Clip.m_capacity;
            }

            // Chamber count of the gun, and how many of them hold a live round.
            if (fa.FChambers != null)
            {
                // ChamberCount counts every entry, null ones included. ChamberLive counts only
                // chambers holding an unspent round.
                s.ChamberCount = fa.FChambers.Count;
                for (int i = 0; i < fa.FChambers.Count; i++)
                {
                    FVRFireArmChamber ch = fa.FChambers[i];
                    if (ch == null || ch.m_round == null || ch.IsSpent) continue;
                    s.ChamberLive++;
                }
            }

            // Linked belt: the count comes off the belt itself.
            if (fa.UsesBelts || fa.UsesBeltBoxes || fa.HasBelt)
            {
                s.HasBelt = true;
                // BeltRounds stays 0 when there is no belt display object or reading it throws.
                // HasBelt is still set.
                try { if (fa.BeltDD != null) s.BeltRounds = fa.BeltDD.NumRoundsOnBelt; } catch { }
                // Marks a belt fed from a box that sits in the magazine slot.
                try { s.BeltInBox = fa.Magazine != null && fa.Magazine.IsBeltBox; } catch { }
            }

            // Live rounds in chambers other than the firing chambers count toward the reserve.
            FVRFireArmChamber[] chambers = fa.GetComponentsInChildren<FVRFireArmChamber>(true);
            if (chambers != null)
            {
                for (int i = 0; i < chambers.Length; i++)
                {
                    FVRFireArmChamber ch = chambers[i];
                    if (ch == null || ch.m_round == null || ch.IsSpent) continue;
                    if (IsFiringChamber(fa, ch)) continue;
                    // A live round of another type in such a chamber is left out of the count.
                    if (ch.m_round.RoundType != roundType) continue;
                    s.WeaponChambers++;
                }
            }

            // Fuel weapons without a loaded tank still read as fuel.
            if (!s.IsFuel && (fa is sblp || fa is FlameThrower))
            {
                s.IsFuel = true;
                s.FuelPercent = 0;
            }

            // True only when the weapon has no magazine, clip, belt or firing chamber, meaning
            // nothing here gives a round count.
            s.NoAmmoModel = !s.HasMag && !s.HasClip && !s.HasBelt && (fa.FChambers == null || fa.FChambers.Count == 0);
            LogWeaponShape(fa);

            FireArmRoundClass roundClass;
            // If a next round is found, the label includes its class as well as the caliber.
            // Otherwise, for example when empty, only the caliber is shown.
            if (NextRoundClass(fa, out roundClass))
                s.RoundName = RoundName(roundType, roundClass);
            else
                s.RoundName = CaliberName(roundType);
        }

        private static bool IsFiringChamber(FVRFireArm fa, FVRFireArmChamber ch)
        {
            if (fa.FChambers == null) return false;
            // Compares by reference, so only the exact chamber objects listed in FChambers count
            // as firing chambers.
            for (int i = 0; i < fa.FChambers.Count; i++)
                if (fa.FChambers[i] == ch) return true;
            return false;
        }

        // Cylinder lookup, cached for the last weapon asked about.
        private static RevolverCylinder CylinderOf(FVRFireArm fa)
        {
            if (fa == _cylGun) return _cylCache;
            _cylGun = fa;
            // Searches children for the first RevolverCylinder. The result, even null, is kept
            // until a different weapon is passed in.
            _cylCache = fa.GetComponentInChildren<RevolverCylinder>();
            return _cylCache;
        }

        private static void LogNextPick(int barrel, FireArmRoundClass cls)
        {
            if (H3udPlugin.Log == null || !H3udPlugin.DebugHeights) return;
            // The barrel and class together form a signature, so the log line appears only when
            // the chosen barrel or round class changes, not every frame.
            string sig = barrel + "/" + cls;
            if (sig == _lastNextLog) return;
            _lastNextLog = sig;
            H3udPlugin.Log.LogInfo("next round: barrel " + barrel + " class " + cls);
        }

        private static void LogWeaponShape(FVRFireArm fa)
        {
            // Does nothing unless debug height logging is on, and logs each weapon instance once
            // in a row.
            if (H3udPlugin.Log == null || !H3udPlugin.DebugHeights) return;
            int id = fa.GetInstanceID();
            if (id == _lastLoggedWeapon) return;
            _lastLoggedWeapon = id;

            string barrels = "";
            int n = 0;
            BreakActionWeapon baw = fa as BreakActionWeapon;
            if (baw != null && baw.Barrels != null)
            {
                n = baw.Barrels.Length;
                barrels = " fireAll=" + baw.FireAllBarrels + " cur=" + baw.m_curBarrel;
                for (int i = 0; i < baw.Barrels.Length; i++)
                {
                    BreakActionWeapon.BreakActionBarrel b = baw.Barrels[i];
                    // Each barrel reads as L:<class abbreviation> when loaded and unspent, SPENT
                    // when full but fired, or empty, with +cocked added for a cocked hammer.
                    string d = b == null ? "?"
                        : (b.Chamber != null && b.Chamber.IsFull && !b.Chamber.IsSpent
                            ? "L:" + (b.Chamber.m_round != null ? HudMath.RoundClassAbbrev(b.Chamber.m_round.RoundClass.ToString()) : "?")
                            : b.Chamber != null && b.Chamber.IsFull ? "SPENT" : "empty")
                          + (b.m_isHammerCocked ? "+cocked" : "");
                    barrels += " b" + i + "=" + d;
                }
            }
            // CylinderOf is called here as well, which also fills the cylinder cache for this
            // weapon.
            H3udPlugin.Log.LogInfo("weapon shape: class=" + fa.GetType().Name
                + " chambers=" + (fa.FChambers != null ? fa.FChambers.Count : 0)
                + " barrels=" + n + " cylinder=" + (CylinderOf(fa) != null) + barrels);
        }

        // First loaded barrel, starting from the current one and wrapping around.
        public static int DerringerBarrelPick(int curBarrel, int barrelCount, int loadedMask)
        {
            // Returns -1 for no barrels or when no bit in loadedMask is set within barrelCount.
            if (barrelCount <= 0) return -1;
            // Example: curBarrel 1, barrelCount 2, loadedMask 0b01 gives start 1. b = 1 is not
            // loaded, then b = (1 + 1) % 2 = 0 is loaded, so 0 is returned. A negative curBarrel
            // clamps to 0.
            int start = Mathf.Clamp(curBarrel, 0, barrelCount - 1);
            for (int i = 0; i < barrelCount; i++)
            {
                int b = (start + i) % barrelCount;
                if ((loadedMask & (1 << b)) != 0) return b;
            }
            return -1;
        }

        // The first barrel that is both cocked and loaded, otherwise the first loaded one.
        public static int BreakActionBarrelIndex(int cockedMask, int loadedMask, int barrelCount)
        {
            // Example: cockedMask 0b10 and loadedMask 0b11 give 1 from the first pass. cockedMask
            // 0 and loadedMask 0b10 give 1 from the second pass. No loaded bit gives -1.
            if (barrelCount <= 0) return -1;
            for (int i = 0; i < barrelCount; i++)
                if ((cockedMask & (1 << i)) != 0 && (loadedMask & (1 << i)) != 0) return i;
            for (int i = 0; i < barrelCount; i++)
                if ((loadedMask & (1 << i)) != 0) return i;
            return -1;
        }

        private static bool LiveClass(FVRFireArmChamber ch, out FireArmRoundClass cls)
        {
            cls = default(FireArmRoundClass);
            // Empty, missing and spent chambers all return false, and cls stays at its default.
            if (ch == null || ch.m_round == null || ch.IsSpent) return false;
            cls = ch.m_round.RoundClass;
            return true;
        }

        /// <summary>
        /// Checks in order: derringer barrel, break-action barrel, revolver cylinder position,
        /// first live chamber, then the top of the magazine, then the top of the clip. The first
        /// source that yields a live round sets cls and returns true.
        /// </summary>
        private static bool NextRoundClass(FVRFireArm fa, out FireArmRoundClass cls)
        {
            cls = default(FireArmRoundClass);

            if (fa.FChambers != null && fa.FChambers.Count > 0)
            {
                // Derringer: current barrel, then the next loaded one.
                Derringer d = fa as Derringer;
                if (d != null && d.Barrels != null && d.Barrels.Count > 0)
                {
                    int loaded = 0;
                    // Stops at 16 barrels so each barrel fits one bit of the loaded mask.
                    for (int i = 0; i < d.Barrels.Count && i < 16; i++)
                    {
                        FireArmRoundClass c;
                        Derringer.DBarrel b = d.Barrels[i];
                        if (b != null && LiveClass(b.Chamber, out c)) loaded |= 1 << i;
                    }
                    int pick = DerringerBarrelPick(d.m_curBarrel, d.Barrels.Count, loaded);
                    // If the chosen barrel's chamber gives no live class, the search continues
                    // with the break-action, cylinder and plain chamber checks below.
                    if (pick >= 0 && LiveClass(d.Barrels[pick].Chamber, out cls))
                    {
                        LogNextPick(pick, cls); return true;
                    }
                }

                // Break-action: a cocked loaded barrel first, then any loaded barrel.
                // Weapons that fire all barrels at once fall through.
                BreakActionWeapon baw = fa as BreakActionWeapon;
                // Runs only for break-action weapons that fire one barrel at a time. When
                // FireAllBarrels is set, the search goes on to the cylinder and chamber checks.
                if (baw != null && baw.Barrels != null && !baw.FireAllBarrels)
                {
                    int cocked = 0, loaded = 0;
                    for (int i = 0; i < baw.Barrels.Length && i < 16; i++)
                    {
                        BreakActionWeapon.BreakActionBarrel b = baw.Barrels[i];
                        if (b == null) continue;
                        FireArmRoundClass c;
                        if (LiveClass(b.Chamber, out c)) loaded |= 1 << i;
                        // Cocked hammers are recorded even on empty barrels.
                        // BreakActionBarrelIndex only uses a cocked bit when the loaded bit is
                        // also set.
                        if (b.m_isHammerCocked) cocked |= 1 << i;
                    }
                    int pick = BreakActionBarrelIndex(cocked, loaded, baw.Barrels.Length);
                    if (pick >= 0 && LiveClass(baw.Barrels[pick].Chamber, out cls))
                    {
                        LogNextPick(pick, cls); return true;
                    }
                }

                // Revolver: the chamber the cylinder currently lines up.
                RevolverCylinder cyl = CylinderOf(fa);
                if (cyl != null)
                {
                    // The index is checked against FChambers, so an index from the cylinder
                    // outside that list, or a dead chamber there, falls through to the
                    // first-live-chamber loop.
                    int idx = cyl.GetClosestChamberIndex();
                    if (idx >= 0 && idx < fa.FChambers.Count && LiveClass(fa.FChambers[idx], out cls)) return true;
                }

                // Fallback: first live chamber.
                for (int i = 0; i < fa.FChambers.Count; i++)
                {
                    if (LiveClass(fa.FChambers[i], out cls)) { return true; }
                }
            }

            // Magazines and clips: the topmost loaded entry.
            if (fa.Magazine != null && fa.Magazine.LoadedRounds != null)
            {
                FVRLoadedRound[] lr = fa.Magazine.LoadedRounds;
                for (int i = lr.Length - 1; i >= 0; i--)
                {
                    if (lr[i] != null)
                    {
                        cls = lr[i].LR_Class;
                        return true;
                    }
                }
            }
            // Same scan for a clip, reached only when the magazine gave no class.
            if (fa.Clip != null && fa.Clip.LoadedRounds != null)
            {
                FVRFireArmClip.FVRLoadedRound[] lr = fa.Clip.LoadedRounds;
                for (int i = lr.Length - 1; i >= 0; i--)
                {
                    if (lr[i] != null)
                    {
                        cls = lr[i].LR_Class;
                        return true;
                    }
                }
            }
            return false;
        }

        private static void CollectReserve(ref HudSnapshot s, FVRFireArm weapon,
                                           FireArmRoundType roundType, float scanRadius)
        {
            // Without a held firearm the reserve stays at zero and no objects are visited.
            if (!s.WeaponOk) return;
            // Must come before any CountItem call so the duplicate check covers only this frame.
            _seen.Clear();
            // Live rounds in the weapon's non-firing chambers, found by CollectWeapon, open the
            // reserve total.
            s.ReserveRounds += s.WeaponChambers;

            if (weapon != null)
            {
                // Secondary magazines mounted on the weapon count even though they are attached.
                FVRFireArm.SecondaryMagazineSlot[] smags = weapon.SecondaryMagazineSlots;
                if (smags != null)
                {
                    for (int i = 0; i < smags.Length; i++)
                        if (smags[i] != null && smags[i].Magazine != null)
                            CountItem(smags[i].Magazine, ref s, roundType, true);
                }
            }

            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null) return;

            List<FVRQuickBeltSlot> belt = body.QuickbeltSlots;
            if (belt != null)
            {
                for (int i = 0; i < belt.Count; i++)
                {
                    FVRQuickBeltSlot slot = belt[i];
                    if (slot == null) continue;
                    // Both the slot's object and its held object are tried. When they are the same
                    // object, _seen lets it count once.
                    CountItem(slot.CurObject, ref s, roundType);
                    CountItem(slot.HeldObject as FVRPhysicalObject, ref s, roundType);
                }
            }

            // Slots in the body hierarchy that are not in the quickbelt list, refreshed once a second.
            if (_slotCache == null || Time.unscaledTime >= _slotNext)
            {
                _slotNext = Time.unscaledTime + 1f;
                // Catches slots under the body that are missing from QuickbeltSlots.
                // GetComponentsInChildren is costly, so it runs at most once a second.
                _slotCache = body.GetComponentsInChildren<FVRQuickBeltSlot>(true);
            }
            foreach (FVRQuickBeltSlot slot in _slotCache)
            {
                if (slot == null) continue;
                CountItem(slot.CurObject, ref s, roundType);
                CountItem(slot.HeldObject as FVRPhysicalObject, ref s, roundType);
            }

            // Fuel: everything on the body, plus loose tanks within FuelScanRadius of the head.
            if (s.IsFuel)
            {
                // Visits every physical object under the body, inactive ones included. CountItem
                // keeps only magazines, clips, speedloaders, belt segments and rounds that match,
                // plus fuel tanks.
                FVRPhysicalObject[] fuelObjs = body.GetComponentsInChildren<FVRPhysicalObject>(true);
                for (int i = 0; i < fuelObjs.Length; i++)
                    CountItem(fuelObjs[i], ref s, roundType);

                Transform head = body.Head;
                float now = Time.unscaledTime;
                // A radius of 0.01 or less empties the cached list, so no loose tanks are counted.
                if (FuelScanRadius <= 0.01f) _fuelList.Clear();
                else if (now >= _fuelNext)
                {
                    _fuelNext = now + 1f;
                    _fuelList.Clear();
                    float r2 = FuelScanRadius * FuelScanRadius;
                    // A full scene search, so it runs at most once a second. Only fuel tanks not
                    // inserted in a firearm are kept, and with no head transform the distance
                    // filter is skipped.
                    FVRFireArmMagazine[] mags = UnityEngine.Object.FindObjectsOfType<FVRFireArmMagazine>();
                    for (int i = 0; i < mags.Length; i++)
                    {
                        if (mags[i] == null || mags[i].FireArm != null || !IsFuelMag(mags[i])) continue;
                        // Squared distances avoid a square root. Example: radius 3 gives r2 9, and
                        // a tank 2.5 m away (6.25) is kept.
                        if (head != null && (mags[i].transform.position - head.position).sqrMagnitude > r2) continue;
                        _fuelList.Add(mags[i]);
                    }
                }
                for (int i = 0; i < _fuelList.Count; i++)
                    CountItem(_fuelList[i], ref s, roundType);
            }

            // Ammo held in a hand counts too.
            FVRViveHand rh = Hand(true), lh = Hand(false);
            // Firearms in hand are excluded so only ammo-like objects in the hands add to the
            // reserve.
            if (rh != null && rh.CurrentInteractable != null && !(rh.CurrentInteractable is FVRFireArm))
                CountItem(rh.CurrentInteractable as FVRPhysicalObject, ref s, roundType);
            if (lh != null && lh.CurrentInteractable != null && !(lh.CurrentInteractable is FVRFireArm))
                CountItem(lh.CurrentInteractable as FVRPhysicalObject, ref s, roundType);

            // Objects in any quickbelt slot or within scanRadius of the head; the list is
            // rebuilt every NearRefreshSeconds or when the weapon or radius changes.
            Transform head2 = body.Head;
            if (head2 == null) return;
            // No head, or a radius of 0.01 or less, ends the pass here. The near list is then
            // neither rebuilt nor counted.
            if (scanRadius <= 0.01f) return;
            float now2 = Time.unscaledTime;
            // Rebuilds on expiry, on a new weapon, or when the radius moves by more than 0.001.
            // Otherwise the list from the last search is counted again.
            if (_nearList == null || now2 >= _nearNext || _nearWeapon != weapon || Mathf.Abs(_nearRadius - scanRadius) > 0.001f)
            {
                _nearWeapon = weapon;
                _nearRadius = scanRadius;
                _nearNext = now2 + NearRefreshSeconds;
                float r = scanRadius * scanRadius;
                FVRPhysicalObject[] all = UnityEngine.Object.FindObjectsOfType<FVRPhysicalObject>();
                _nearList.Clear();
                for (int i = 0; i < all.Length; i++)
                {
                    FVRPhysicalObject o = all[i];
                    // The held weapon is skipped. CountItem would reject it anyway, being a
                    // firearm.
                    if (o == null || o == weapon) continue;
                    // Objects in any quickbelt slot pass at any distance. Others must be strictly
                    // inside the radius. Example: radius 2 gives r 4, and an object 1.9 m away
                    // (3.61) is kept.
                    if (o.QuickbeltSlot == null && (o.transform.position - head2.position).sqrMagnitude >= r) continue;
                    _nearList.Add(o);
                }
            }
            for (int i = 0; i < _nearList.Count; i++)
                CountItem(_nearList[i], ref s, roundType);
        }

        private static void CountItem(FVRPhysicalObject obj, ref HudSnapshot s, FireArmRoundType roundType)
        {
            CountItem(obj, ref s, roundType, false);
        }

        // Each object is counted once per frame; magazines and clips loaded into a weapon
        // are skipped unless allowMounted is set.
        private static void CountItem(FVRPhysicalObject obj, ref HudSnapshot s, FireArmRoundType roundType, bool allowMounted)
        {
            if (obj == null) return;
            if (obj is FVRFireArm) return;
            // HashSet.Add returns false for an ID already seen, which stops double counting. An
            // object is marked even when the checks below reject it.
            if (!_seen.Add(obj.GetInstanceID())) return;

            FVRFireArmMagazine mag = obj as FVRFireArmMagazine;
            if (mag != null)
            {
                // Magazines inserted in a firearm, including the held weapon's own, are skipped
                // unless the caller allows mounted ones.
                if (!allowMounted && mag.FireArm != null) return;
                if (IsFuelMag(mag))
                {
                    // A fuel tank is rejected only when both its type and the weapon's magazine
                    // type are set and they differ. A default type on either side accepts the
                    // tank.
                    if (s.WeaponMagType != default(FireArmMagazineType)
                        && mag.MagazineType != default(FireArmMagazineType)
                        && mag.MagazineType != s.WeaponMagType) return;
                    if (mag.FuelAmountLeft <= 0f) return;
                    // Percentages are added up. Example: two tanks at 50 and 30 percent give
                    // ReserveFuelPercent 80 and ReserveMags 2.
                    s.ReserveFuelPercent += FuelPercentOf(mag);
                    s.ReserveMags += 1;
                    return;
                }
                if (mag.RoundType != roundType) return;
                // Empty magazines add neither rounds nor a magazine count.
                if (mag.m_numRounds <= 0) return;
                s.ReserveRounds += mag.m_numRounds;
                s.ReserveMags += 1;
                return;
            }

            FVRFireArmClip clip = obj as FVRFireArmClip;
            if (clip != null)
            {
                if (!allowMounted && clip.FireArm != null) return;
                if (clip.RoundType != roundType) return;
                // Clips add their rounds, even zero, but never add to ReserveMags.
                s.ReserveRounds += clip.m_numRounds;
                return;
            }

            Speedloader sl = obj as Speedloader;
            if (sl != null)
            {
                if (sl.Chambers == null) return;
                for (int i = 0; i < sl.Chambers.Count; i++)
                {
                    SpeedloaderChamber ch = sl.Chambers[i];
                    // Each loaded chamber of the weapon's round type counts one round. Chambers of
                    // other types are skipped one by one.
                    if (ch != null && ch.IsLoaded && ch.Type == roundType) s.ReserveRounds += 1;
                }
                return;
            }

            FVRFireArmBeltSegment seg = obj as FVRFireArmBeltSegment;
            if (seg != null)
            {
                if (seg.RoundList == null || seg.RoundType != roundType) return;
                for (int i = 0; i < seg.RoundList.Count; i++)
                    if (seg.RoundList[i] != null) s.ReserveRounds += 1;
                return;
            }

            FVRFireArmRound round = obj as FVRFireArmRound;
            if (round != null)
            {
                if (round.RoundType != roundType) return;
                if (round.IsSpent) return;
                // A loose unspent round adds itself plus its proxy rounds.
                s.ReserveRounds += StackSize(round);
            }
        }

        // Ammo in either hand; with ammo in both, the one closer to the head wins (ties go right).
        private static bool CollectHeldAmmo(ref HudSnapshot s, out float dist)
        {
            dist = float.MaxValue;
            FVRViveHand rh = Hand(true), lh = Hand(false);
            HudSnapshot right = new HudSnapshot();
            HudSnapshot left = new HudSnapshot();
            float distRight = float.MaxValue, distLeft = float.MaxValue;
            // Each hand fills its own scratch snapshot, so one hand's fields never mix with the
            // other's.
            bool hasRight = rh != null && TryHeldAmmo(rh, ref right, out distRight);
            bool hasLeft = lh != null && TryHeldAmmo(lh, ref left, out distLeft);
            if (!hasRight && !hasLeft) return false;
            // With ammo in both hands, PreferRight picks the right hand unless the left is
            // strictly closer.
            HudSnapshot pick = !hasRight ? left : !hasLeft ? right : PreferRight(distRight, distLeft) ? right : left;
            // With both hands the minimum is always the distance of the pick, since the pick is
            // the closer one.
            dist = hasRight && hasLeft ? Mathf.Min(distRight, distLeft) : hasRight ? distRight : distLeft;
            CopyHeld(ref s, pick);
            return true;
        }

        /// <summary>
        /// Maps 1 to 5 to the matching HudDebug sample, and any other value to the default sample.
        /// It then returns AmmoState.Urgency for that sample, without reading live game state.
        /// </summary>
        public static int UrgencyFor(int kind)
        {
            HudSnapshot sample;
            switch (kind)
            {
                case 1: sample = HudDebug.SampleLowAmmo(); break;
                case 2: sample = HudDebug.SampleEmptyAmmo(); break;
                case 3: sample = HudDebug.SampleNoAmmo(); break;
                case 4: sample = HudDebug.SampleSingleShot(true); break;
                case 5: sample = HudDebug.SampleSingleShot(false); break;
                default: sample = HudDebug.Sample(); break;
            }
            return AmmoState.Urgency(sample);
        }

        public static bool PreferRight(float distRight, float distLeft)
        {
            // Ties (equal distances) go to the right hand.
            return distLeft >= distRight;
        }

        // Anything held that is not a weapon or ammo; the one closer to the head wins.
        private static bool CollectHeldItem(ref HudSnapshot into, out float dist)
        {
            float best = float.MaxValue;
            FVRPhysicalObject pick = null;
            // i = 0 is the right hand, so the right one is checked first.
            for (int i = 0; i < 2; i++)
            {
                FVRViveHand hand = Hand(i == 0);
                if (hand == null) continue;
                FVRPhysicalObject o = hand.CurrentInteractable as FVRPhysicalObject;
                // Firearms and every ammo type handled by TryHeldAmmo are excluded, so this only
                // picks up other held objects.
                if (o == null || o is FVRFireArm || o is FVRFireArmMagazine || o is FVRFireArmClip
                    || o is FVRFireArmRound || o is Speedloader || o is FVRFireArmBeltSegment) continue;
                float d = HeadDistance(o.transform);
                // A strict < keeps the right hand's object when both are the same distance away.
                if (d < best)
                {
                    best = d;
                    pick = o;
                }
            }
            dist = best;
            if (pick == null) return false;

            FVRObject wrapper = pick.ObjectWrapper;
            // Without a wrapper display name, the GameObject name is used unchanged, including any
            // "(Clone)" suffix.
            into.HeldItemName = wrapper != null && !string.IsNullOrEmpty(wrapper.DisplayName) ? wrapper.DisplayName : pick.name;
            // Without a wrapper the kind is the fixed text ITEM, and only the name and kind are
            // filled.
            into.HeldItemKind = wrapper != null ? SplitWords(wrapper.Category.ToString()) : "ITEM";
            into.HeldItemFeature = string.Empty;
            into.HeldItemExtra = string.Empty;

            FVRFireArmAttachment att = pick as FVRFireArmAttachment;
            if (att != null)
            {
                // The feature is left empty when the wrapper's tag is the default value. The extra
                // text always comes from the attachment's own Type.
                if (wrapper != null && wrapper.TagAttachmentFeature != default(FVRObject.OTagAttachmentFeature))
                    into.HeldItemFeature = SplitWords(wrapper.TagAttachmentFeature.ToString());
                into.HeldItemExtra = SplitWords(att.Type.ToString());
                return true;
            }
            if (wrapper == null) return true;

            // Only melee, thrown and explosive categories fill feature and extra. Every other
            // category keeps both empty.
            switch (wrapper.Category)
            {
                case FVRObject.ObjectCategory.MeleeWeapon:
                    into.HeldItemFeature = Tag(wrapper.TagMeleeStyle);
                    into.HeldItemExtra = Tag(wrapper.TagMeleeHandedness);
                    break;
                case FVRObject.ObjectCategory.Thrown:
                case FVRObject.ObjectCategory.Explosive:
                    into.HeldItemFeature = Tag(wrapper.TagThrownType);
                    into.HeldItemExtra = Tag(wrapper.TagThrownDamageType);
                    break;
            }
            return true;
        }

        private static string Tag<T>(T tag) where T : struct
        {
            string text = tag.ToString();
            // An enum value named None becomes an empty string. Any other name goes through
            // SplitWords.
            return text == "None" ? string.Empty : SplitWords(text);
        }

        // "MeleeWeapon" / "Melee_Weapon" -> "MELEE WEAPON".
        private static string SplitWords(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            StringBuilder sb = new StringBuilder(s.Length + 6);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // An underscore becomes one space, and the check below adds no second space after
                // it.
                if (c == '_')
                {
                    sb.Append(' ');
                    continue;
                }
                // A space goes before a capital letter only when the previous character is neither
                // a capital nor an underscore, so capital runs stay whole. Example: "HighAI"
                // becomes "HIGH AI".
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) && s[i - 1] != '_') sb.Append(' ');
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        private static bool IsFuelMag(FVRFireArmMagazine mag)
        {
            // A magazine counts as a fuel tank if it started with fuel or still holds some. One
            // with both values at zero is treated as an ordinary magazine.
            return mag != null && (mag.m_startingFuel > 0f || mag.FuelAmountLeft > 0f);
        }

        private static int FuelPercentOf(FVRFireArmMagazine mag)
        {
            if (mag == null) return 0;
            // With no starting amount, the current amount (at least 1) is the base, so any fuel
            // left reads as 100.
            float start = mag.m_startingFuel > 0f ? mag.m_startingFuel : Mathf.Max(mag.FuelAmountLeft, 1f);
            // Example: start 1000 and 250 left gives 25. More fuel than the start clamps to 100,
            // and a negative amount clamps to 0.
            return Mathf.Clamp(Mathf.RoundToInt(mag.FuelAmountLeft / start * 100f), 0, 100);
        }

        private static void CopyHeld(ref HudSnapshot dst, HudSnapshot src)
        {
            // Copies only the held-ammo fields, so weapon, reserve and TNH data in dst are
            // untouched.
            dst.HeldAmmoOk = src.HeldAmmoOk;
            dst.HeldAmmoName = src.HeldAmmoName;
            dst.HeldAmmoRound = src.HeldAmmoRound;
            dst.HeldAmmoRounds = src.HeldAmmoRounds;
            dst.HeldAmmoCapacity = src.HeldAmmoCapacity;
            dst.HeldKind = src.HeldKind;
            dst.HeldRoundType = src.HeldRoundType;
            dst.HeldMagType = src.HeldMagType;
            dst.HeldClipType = src.HeldClipType;
        }

        internal static void AdoptHeld(ref HudSnapshot s, HudSnapshot ammo)
        {
            CopyHeld(ref s, ammo);
            // Forced true after the copy so the panel treats the ammo as present.
            s.HeldAmmoOk = true;
            s.HeldFits = LoadCheck(s, ammo);
            // AmmoWins is false when no weapon is held. HeldFits is then 0 from LoadCheck.
            s.AmmoWins = s.WeaponOk;                  // inline text only when there is a gun to compare
        }

        // 1 = fits the held weapon, -1 = does not, 0 = no weapon to compare against.
        internal static int LoadCheck(HudSnapshot gun, HudSnapshot ammo)
        {
            if (!gun.WeaponOk) return 0;
            switch (ammo.HeldKind)
            {
                case (int)HudAmmoKind.Magazine:
                    // Magazine types are compared when either side is set. Example: a held
                    // magazine of default type against a gun with a set type gives -1. Round types
                    // are compared only when both are default.
                    if (ammo.HeldMagType != default(FireArmMagazineType)
                        || gun.WeaponMagType != default(FireArmMagazineType))
                        return ammo.HeldMagType == gun.WeaponMagType ? 1 : -1;
                    return ammo.HeldRoundType == gun.WeaponRoundType ? 1 : -1;

                case (int)HudAmmoKind.Clip:
                    // Clips follow the same rule using clip types.
                    if (ammo.HeldClipType != default(FireArmClipType)
                        || gun.WeaponClipType != default(FireArmClipType))
                        return ammo.HeldClipType == gun.WeaponClipType ? 1 : -1;
                    return ammo.HeldRoundType == gun.WeaponRoundType ? 1 : -1;

                default:
                    // Loose rounds and speedloaders fit when their round type matches the
                    // weapon's.
                    return ammo.HeldRoundType == gun.WeaponRoundType ? 1 : -1;
            }
        }

        // Distance from the player's head; anything unreadable sorts last.
        private static float HeadDistance(Transform t)
        {
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (t != null && body != null && body.Head != null)
                    return Vector3.Distance(t.position, body.Head.position);
            }
            catch { } // deliberate empty catch: any throw here just sorts the object last
            return float.MaxValue;
        }

        private static bool TryHeldAmmo(FVRViveHand hand, ref HudSnapshot s, out float dist)
        {
            dist = float.MaxValue;
            if (hand == null) return false;

            FVRFireArmMagazine mag = hand.CurrentInteractable as FVRFireArmMagazine;
            if (mag != null)
            {
                s.HeldAmmoOk = true;
                s.HeldKind = (int)HudAmmoKind.Magazine;
                s.HeldMagType = mag.MagazineType;
                s.HeldRoundType = mag.RoundType;
                // For a fuel tank, rounds hold the fuel percentage and capacity is 100, so the
                // usual count text reads as a percentage.
                if (IsFuelMag(mag))
                {
                    s.HeldAmmoName = "FUEL CELL";
                    s.HeldAmmoRounds = FuelPercentOf(mag);
                    s.HeldAmmoCapacity = 100;
                    s.HeldAmmoRound = CaliberName(mag.RoundType);
                    dist = HeadDistance(mag.transform);
                    return true;
                }
                s.HeldAmmoName = "MAGAZINE";
                s.HeldAmmoRounds = mag.m_numRounds;
                s.HeldAmmoCapacity = mag.m_capacity;
                FireArmRoundClass mcls = default(FireArmRoundClass);
                if (mag.LoadedRounds != null)
                {
                    // The last non-null loaded entry gives the class shown. The default class is
                    // kept when no entries exist.
                    for (int i = mag.LoadedRounds.Length - 1; i >= 0; i--)
                    {
                        if (mag.LoadedRounds[i] != null)
                        {
                            mcls = mag.LoadedRounds[i].LR_Class;
                            break;
                        }
                    }
                }
                // An empty magazine shows only the caliber, since no round class can be read from
                // it.
                s.HeldAmmoRound = mag.m_numRounds > 0
                    ? RoundName(mag.RoundType, mcls)
                    : CaliberName(mag.RoundType);
                dist = HeadDistance(mag.transform);
                return true;
            }

            FVRFireArmClip clip = hand.CurrentInteractable as FVRFireArmClip;
            if (clip != null)
            {
                s.HeldAmmoOk = true;
                s.HeldKind = (int)HudAmmoKind.Clip;
                s.HeldClipType = clip.ClipType;
                s.HeldRoundType = clip.RoundType;
                // Clips always use the fixed name STRIP CLIP, whatever their clip type.
                s.HeldAmmoName = "STRIP CLIP";
                s.HeldAmmoRounds = clip.m_numRounds;
                s.HeldAmmoCapacity = clip.m_capacity;
                FireArmRoundClass ccls = default(FireArmRoundClass);
                if (clip.LoadedRounds != null)
                {
                    for (int i = clip.LoadedRounds.Length - 1; i >= 0; i--)
                    {
                        if (clip.LoadedRounds[i] != null)
                        {
                            ccls = clip.LoadedRounds[i].LR_Class;
                            break;
                        }
                    }
                }
                s.HeldAmmoRound = clip.m_numRounds > 0
                    ? RoundName(clip.RoundType, ccls)
                    : CaliberName(clip.RoundType);
                dist = HeadDistance(clip.transform);
                return true;
            }

            FVRFireArmRound round = hand.CurrentInteractable as FVRFireArmRound;
            // A spent round in hand is not held ammo. It fails every branch below and returns
            // false.
            if (round != null && !round.IsSpent)
            {
                s.HeldAmmoOk = true;
                s.HeldKind = (int)HudAmmoKind.Round;
                s.HeldRoundType = round.RoundType;
                s.HeldAmmoName = "ROUNDS";
                // Proxy rounds carried by the same object count as well.
                s.HeldAmmoRounds = StackSize(round);
                // Capacity 0 marks a loose round stack, which has no fixed size.
                s.HeldAmmoCapacity = 0;
                s.HeldAmmoRound = RoundName(round.RoundType, round.RoundClass);
                dist = HeadDistance(round.transform);
                return true;
            }

            // Speedloaders: count the loaded chambers; type from the first, class from the last.
            Speedloader sl = hand.CurrentInteractable as Speedloader;
            if (sl != null && sl.Chambers != null)
            {
                int loaded = 0;
                FireArmRoundType slType = default(FireArmRoundType);
                FireArmRoundClass slCls = default(FireArmRoundClass);
                bool any = false;
                for (int i = 0; i < sl.Chambers.Count; i++)
                {
                    SpeedloaderChamber ch = sl.Chambers[i];
                    // Empty chambers are skipped. The first loaded chamber gives the type and each
                    // later one overwrites the class, so the last one wins.
                    if (ch == null || !ch.IsLoaded) continue;
                    loaded++;
                    if (!any) { slType = ch.Type; any = true; }
                    slCls = ch.LoadedClass;
                }
                s.HeldAmmoOk = true;
                s.HeldKind = (int)HudAmmoKind.Speedloader;
                // An empty speedloader still counts as held ammo, with default round type, 0 of
                // Chambers.Count rounds and empty round text.
                s.HeldRoundType = any ? slType : default(FireArmRoundType);
                s.HeldAmmoName = "SPEEDLOADER";
                s.HeldAmmoRounds = loaded;
                s.HeldAmmoCapacity = sl.Chambers.Count;
                s.HeldAmmoRound = any ? (loaded > 0 ? RoundName(slType, slCls) : CaliberName(slType)) : "";
                dist = HeadDistance(sl.transform);
                return true;
            }

            return false;
        }

        // Heading of the player's forward direction: head first, main camera as fallback.
        private static void CollectHeading(ref HudSnapshot s)
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null)
            {
                Vector3 fwd = body.Head.forward;
                // Uses the head's forward vector so the compass follows the view.
                s.Heading = HudMath.YawOf(fwd);
                return;
            }
            // If there is neither a body nor a head, Camera.main is used. With no camera either,
            // Heading keeps its default value.
            Camera cam = Camera.main;
            if (cam != null)
                s.Heading = HudMath.YawOf(cam.transform.forward);
        }

        private static void CollectTnh(ref HudSnapshot s)
        {
            TNH_Manager m = GM.TNH_Manager;
            // Outside Take and Hold there is no manager, TnhOk stays false and no markers are
            // added.
            if (m == null) return;

            s.TnhOk = true;
            s.PhaseName = PhaseName(m.Phase);
            s.Level = m.m_level;
            s.MaxLevels = m.m_maxLevels;
            s.Tokens = m.m_numTokens;
            // Mult must be set before Score, which multiplies by it.
            s.Mult = Multiplier();
            s.Score = ScoreFromNums(m.Nums, s.Mult);

            Transform head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            // Without a head transform, distances and bearings are measured from the world origin.
            Vector3 here = head != null ? head.position : Vector3.zero;
            float band = H3udPlugin.S.MarkerBand;
            float offset = H3udPlugin.S.MarkerOffset;
            // Marker heights are relative to the floor under the player's feet.
            float eyeFloor = FloorUnderFeet(here);

            // --- Hold point ------------------------------------------------------
            bool haveHold = false;
            float holdFloor = 0f;
            // NaN until the first active supply point is seen. LogHeights uses NaN to mean no
            // supply point.
            float supplyFloor = float.NaN;
            Vector3 holdPos = Vector3.zero;
            TNH_HoldPoint h = m.CurHoldPoint;
            s.HoldTotal = m.HoldPoints != null ? m.HoldPoints.Count : 0;
            // m_curHoldIndex counts from zero and HoldNumber from one.
            s.HoldNumber = m.m_curHoldIndex + 1;
            if (h != null)
            {
                s.HoldOk = true;
                s.HoldStateName = HoldStateName(h.m_state);
                s.HoldTimer = h.m_tickDownToFailure;
                s.HoldPhaseNumber = h.m_phaseIndex;
                s.HoldPhaseTotal = h.m_maxPhases;
                Vector3 p = h.transform.position;
                // Heights are zeroed so the distance is measured along the ground and ignores
                // height.
                s.HoldDistance = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(here.x, 0f, here.z));
                s.HoldBearing = HudMath.Bearing(here, p);
                haveHold = true;
                holdFloor = HoldFloorY(h);
                holdPos = p;
                // Example: hold floor 3.0, eye floor 0.5 and offset 0.2 give a marker height of
                // 2.7.
                AddMarker(ref s, s.HoldBearing, s.HoldDistance, true,
                          holdFloor - eyeFloor + offset, band);
            }

            // --- Supply points (the ACTIVE list, not all of them) ------------------
            List<TNH_SupplyPoint> sps = m.SupplyPoints;
            List<int> actives = m.m_activeSupplyPointIndicies;
            if (sps != null && actives != null)
            {
                // The hold marker takes one of the eight slots, so the loop also stops when the
                // array is full.
                for (int a = 0; a < actives.Count && s.MarkerCount < MaxMarkers; a++)
                {
                    int idx = actives[a];
                    // Active indices outside the supply point list, and null entries, are skipped
                    // without adding a marker.
                    if (idx < 0 || idx >= sps.Count) continue;
                    TNH_SupplyPoint sp = sps[idx];
                    if (sp == null) continue;

                    Vector3 p = sp.transform.position;
                    float dist = Vector3.Distance(
                        new Vector3(p.x, 0f, p.z), new Vector3(here.x, 0f, here.z));
                    float yaw = HudMath.Bearing(here, p);
                    float floorY = SupplyFloorY(sp);
                    // Only the first active supply point's floor is kept, for the height log.
                    if (float.IsNaN(supplyFloor)) supplyFloor = floorY;
                    AddMarker(ref s, yaw, dist, false, floorY - eyeFloor + offset, band);
                }
            }

            LogHeights(here, eyeFloor, haveHold, holdFloor, holdPos, supplyFloor);
        }

        private static void LogFuelSweep(HudSnapshot s)
        {
            if (H3udPlugin.Log == null || !H3udPlugin.DebugHeights) return;
            if (Time.unscaledTime < _nextFuelLog) return;
            // Logs at most once every five seconds while a fuel weapon is held.
            _nextFuelLog = Time.unscaledTime + 5f;

            string slots = "";
            int withCell = 0, listed = 0, live = 0;
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (body != null)
                {
                    if (body.QuickbeltSlots != null) listed = body.QuickbeltSlots.Count;
                    // Fills the shared slot cache if the reserve pass has not yet done so. It does
                    // not reset the one-second refresh timer.
                    if (_slotCache == null) _slotCache = body.GetComponentsInChildren<FVRQuickBeltSlot>(true);
                    FVRQuickBeltSlot[] all = _slotCache;
                    live = all.Length;
                    // Describes at most the first 12 slots, so the line stays short. liveSlots
                    // still reports the full count.
                    for (int i = 0; i < all.Length && i < 12; i++)
                    {
                        FVRQuickBeltSlot slot = all[i];
                        if (slot == null) continue;
                        FVRFireArmMagazine cur = slot.CurObject as FVRFireArmMagazine;
                        FVRFireArmMagazine held = slot.HeldObject as FVRFireArmMagazine;
                        FVRFireArmMagazine mag = cur != null ? cur : held;
                        string what = slot.CurObject != null ? slot.CurObject.GetType().Name
                            : slot.HeldObject != null ? slot.HeldObject.GetType().Name : "empty";
                        if (mag == null)
                        {
                            slots += " [" + i + ":" + what + "]";
                        }
                        else
                        {
                            withCell++;
                            slots += " [" + i + ":" + mag.GetType().Name + " fuel=" + mag.FuelAmountLeft.ToString("0")
                                + "/" + mag.m_startingFuel.ToString("0") + " type=" + mag.MagazineType + "]";
                        }
                    }
                }
            }
            catch { }
            H3udPlugin.Log.LogInfo("fuel sweep: weaponMagType=" + s.WeaponMagType + " listedSlots=" + listed
                + " liveSlots=" + live + " withCell=" + withCell + " nearCells=" + _fuelList.Count + slots
                + " => RES " + s.ReserveFuelPercent + "%  M" + s.ReserveMags);
        }

        private static void LogHeights(Vector3 eye, float feet, bool haveHold, float holdFloor, Vector3 holdPos, float supplyFloor)
        {
            if (H3udPlugin.Log == null) return;
            if (!H3udPlugin.DebugHeights) return;
            if (Time.unscaledTime < _nextHeightLog) return;
            // Throttled to one line every 30 seconds.
            _nextHeightLog = Time.unscaledTime + 30f;

            int hits = 0, body = 0;
            try
            {
                // Total hits under the eye, and how many of them the floor filter discards.
                int n = Physics.RaycastNonAlloc(eye + Vector3.up * 0.05f, Vector3.down, _floorHits, 8f, -1, QueryTriggerInteraction.Ignore);
                hits = n;
                for (int i = 0; i < n; i++)
                    if (_floorHits[i].collider != null && SkipForFloor(_floorHits[i].collider)) body++;
            }
            catch { }
            H3udPlugin.Log.LogInfo("tnh heights: eye=" + eye.y.ToString("0.00") + " feet=" + feet.ToString("0.00")
                + " hits=" + hits + "/" + body + " off=" + H3udPlugin.S.MarkerOffset.ToString("0.00") + " band=" + H3udPlugin.S.MarkerBand.ToString("0.00")
                + (haveHold ? " holdFloor=" + holdFloor.ToString("0.00") + " dHold=" + (holdFloor - feet).ToString("0.00") + " holdPos=" + holdPos.y.ToString("0.00")
                            : " hold=-")
                + (float.IsNaN(supplyFloor) ? " supp=-"
                                            : " suppFloor=" + supplyFloor.ToString("0.00") + " dSupp=" + (supplyFloor - feet).ToString("0.00")));
        }

        // --- Object floors -------------------------------------------------------
        // The floor under the eye is the highest ray hit that is not the player,
        // a physical object or a hand; without one, a standing eye height is assumed.
        private static readonly RaycastHit[] _floorHits = new RaycastHit[32];

        private static float FloorUnderFeet(Vector3 eye)
        {
            try
            {
                // Starts 5 cm above the eye and casts 8 m down against all layers, ignoring
                // trigger colliders.
                int n = Physics.RaycastNonAlloc(eye + Vector3.up * 0.05f, Vector3.down, _floorHits, 8f, -1, QueryTriggerInteraction.Ignore);
                float best = float.MinValue;
                for (int i = 0; i < n; i++)
                {
                    Collider c = _floorHits[i].collider;
                    if (c == null || SkipForFloor(c)) continue;
                    float y = _floorHits[i].point.y;
                    // The highest hit wins, so a table under the player counts as the floor over
                    // the ground below it.
                    if (y > best) best = y;
                }
                if (best > float.MinValue) return best;
            }
            catch { }
            // No usable hit, or any exception, assumes the eye is 1.55 m above the floor. Example:
            // eye at 1.7 gives 0.15.
            return eye.y - 1.55f;
        }

        private static bool SkipForFloor(Collider c)
        {
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                // Colliders on the player body, on any physical object, or on a hand are skipped.
                // An exception here counts the collider as floor.
                if (body != null && c.transform.IsChildOf(body.transform)) return true;
                if (c.GetComponentInParent<FVRPhysicalObject>() != null) return true;
                if (c.GetComponentInParent<FVRViveHand>() != null) return true;
            }
            catch { }
            return false;
        }

        private static float AnchorY(Transform spawn, Transform fallback)
        {
            Transform point = spawn != null ? spawn : fallback;
            return point != null ? point.position.y : 0f;
        }

        // System node first, then the first of the system node spawn points, then the hold point itself.
        private static float HoldFloorY(TNH_HoldPoint h)
        {
            // The hold floor height is compared with the floor under the player to give the hold
            // marker's height.
            if (h.SpawnPoint_SystemNode != null) return h.SpawnPoint_SystemNode.position.y;
            if (h.SpawnPoints_SystemNode != null)
            {
                for (int i = 0; i < h.SpawnPoints_SystemNode.Count; i++)
                    if (h.SpawnPoints_SystemNode[i] != null) return h.SpawnPoints_SystemNode[i].position.y;
            }
            return h.transform.position.y;
        }

        // SpawnPoint_PlayerSpawn > Bounds > transform.
        private static float SupplyFloorY(TNH_SupplyPoint sp)
        {
            if (sp.SpawnPoint_PlayerSpawn != null) return sp.SpawnPoint_PlayerSpawn.position.y;
            if (sp.Bounds != null) return sp.Bounds.position.y;
            return sp.transform.position.y;
        }

        private static void AddMarker(ref HudSnapshot s, float bearing, float distance, bool isHold, float height, float band)
        {
            // Markers beyond the array's length are dropped silently, and MarkerCount stops at
            // Markers.Length.
            if (s.Markers == null || s.MarkerCount >= s.Markers.Length) return;
            HudMarker m = default(HudMarker);
            m.Bearing = bearing;
            m.Distance = distance;
            m.IsHold = isHold;
            m.Height = height;
            s.Markers[s.MarkerCount++] = m;
        }

        // Weighted sum of the manager's stat counters, times the score multiplier.
        private static readonly int[] ScoreWeights = { 12000, 12, 1, 12, 300, 100, 100, 100, 100, 1, 250, 12, 1, 1, 250 };
        private static readonly bool[] ScoreCounted = { true, true, false, true, true, true, true, false, false, false, false, true, false, false, false };

        public static int ScoreFromNums(int[] nums, int mult)
        {
            if (nums == null) return 0;
            // Only the shorter of nums and the weight table is read, so a short stats array never
            // indexes past its end.
            int sum = 0, len = nums.Length < ScoreWeights.Length ? nums.Length : ScoreWeights.Length;
            for (int i = 0; i < len; i++)
                if (ScoreCounted[i]) sum += nums[i] * ScoreWeights[i];
            // Example: nums {2, 10} with mult 3 gives (2 × 12000 + 10 × 12) × 3 = 72360.
            return sum * mult;
        }

        // Score multiplier from the TNH options, each setting added separately.
        public static int Multiplier()
        {
            // Starts at 1, so with no options the multiplier is 1.
            int mult = 1;
            try
            {
                TNHFlags f = GM.TNHOptions;
                if (f == null) return mult;
                if (f.TargetModeSetting == TNHSetting_TargetMode.AllTypes) mult += 3;
                else if (f.TargetModeSetting == TNHSetting_TargetMode.Simple) mult += 2;
                if (f.AIDifficultyModifier == TNHModifier_AIDifficulty.Standard) mult += 3;
                if (f.RadarModeModifier == TNHModifier_RadarMode.Standard) mult += 2;
                else if (f.RadarModeModifier != TNHModifier_RadarMode.Omnipresent) mult += 3;
            }
            catch { }
            return mult;
        }

        private static string WeaponName(FVRFireArm fa)
        {
            try
            {
                if (fa.ObjectWrapper != null && !string.IsNullOrEmpty(fa.ObjectWrapper.DisplayName))
                    return fa.ObjectWrapper.DisplayName;
            }
            catch { }
            string n = fa.name;
            // Removes the 7-character "(Clone)" suffix. Example: "Rifle(Clone)" becomes "Rifle".
            if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
            return n;
        }

        private static string CaliberName(FireArmRoundType type)
        {
            try
            {
                // An empty display name, or a failed lookup, falls back to the enum value's name.
                string display = AM.GetRoundDisplayName(type);
                if (!string.IsNullOrEmpty(display)) return display;
            }
            catch { }
            return type.ToString();
        }

        private static string RoundName(FireArmRoundType type, FireArmRoundClass cls)
        {
            string caliber = CaliberName(type);
            string cartridge = HudMath.RoundClassAbbrev(cls.ToString());
            // HudMath.RoundClassAbbrev gives an empty string for a class it has no short form for.
            if (cartridge.Length == 0)
            {
                // A class with no short form uses the game's full round name.
                try
                {
                    string full = AM.GetFullRoundName(type, cls);
                    if (!string.IsNullOrEmpty(full)) return full;
                }
                catch { }
                // If the full name is empty or the lookup throws, only the caliber is shown.
                return caliber;
            }
            // Caliber and class abbreviation are joined by one space.
            return caliber + " " + cartridge;
        }

        public static string PhaseName(TNH_Phase p)
        {
            switch (p)
            {
                case TNH_Phase.Take: return "TAKE";
                case TNH_Phase.Hold: return "HOLD";
                case TNH_Phase.Completed: return "DONE";
                case TNH_Phase.Dead: return "DEAD";
                case TNH_Phase.HoldBreachless: return "SANDBOX";
                // Any phase not listed above reads as READY.
                default: return "READY";
            }
        }

        public static string HoldStateName(TNH_HoldPoint.HoldState st)
        {
            switch (st)
            {
                case TNH_HoldPoint.HoldState.Beginning: return "START";
                case TNH_HoldPoint.HoldState.Analyzing: return "SCAN";
                case TNH_HoldPoint.HoldState.Hacking: return "HACK";
                case TNH_HoldPoint.HoldState.Transition: return "MOVE";
                case TNH_HoldPoint.HoldState.Ending: return "END";
                // Any hold state not listed above reads as HOLD.
                default: return "HOLD";
            }
        }
    }
}
