/*
 * Builds one HudSnapshot of the running game per call to Collect, for the HUD to draw. Collect
 * runs its sections in a fixed order, each in its own try block: body health, the held gun, the
 * spare ammunition or fuel that could feed that gun, the held magazine or item nearest the head,
 * mission state with area markers, and then the compass heading. The reserve section reads the
 * weapon fields and calibre that the gun section has already filled in. Costly component searches
 * and physics sweeps are kept in static fields and redone on timers, and only when ScanBudget.Take
 * grants it, so the cached state carries over from one call to the next. A failure in any section
 * is logged once through Fail and leaves that section's fields at their defaults.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FistVR;
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>Samples the running game.</summary>
    internal static class HudData
    {
        // Area markers worth showing at once.
        private static HudMarker[] _markers = new HudMarker[MaxMarkers];

        /// <summary>
        /// The marker array is allocated once at this size and reused by every snapshot. The same
        /// bound also limits how many derringer or break-action barrels NextRoundClass folds into
        /// its bit masks.
        /// </summary>
        private const int MaxMarkers = 16;

        /// <summary>What went wrong each time a lookup broke - once apiece, so one bad frame never floods the log and no two failures hide on each other.</summary>
        private static readonly List<string> _reported = new List<string>();

        // Last hand seen and its component, so the hand cost is not paid every frame.
        private static readonly Transform[] _handT = new Transform[2];

        /// <summary>
        /// Indexed by side like _handT, 0 for the right hand and 1 for the left. An entry is reused
        /// only while the bone stored in _handT is still the body's current hand bone.
        /// </summary>
        private static readonly FVRViveHand[] _handC = new FVRViveHand[2];

        /// <summary>
        /// One expiry time serves both sides, so refreshing either hand moves it one second ahead
        /// for both.
        /// </summary>
        private static float _handNext;

        // The last gun checked for a cylinder, and the cylinder found on it.
        private static FVRFireArm _cylGun;

        /// <summary>
        /// May hold null when the last gun checked has no cylinder. CylinderOf still returns that
        /// null without searching again, because the match is made on the gun and not on the
        /// result.
        /// </summary>
        private static RevolverCylinder _cylCache;

        // Log the gun's shape once each time the held gun changes.
        private static int _lastLoggedWeapon = -1;

        /// <summary>
        /// The gun that _chamberCache was built for. When a different gun is passed in,
        /// WeaponChambers rescans at once.
        /// </summary>
        private static FVRFireArm _chamberWeapon;
        private static FVRFireArmChamber[] _chamberCache;
        /// <summary>
        /// Time of the next rescan for the same gun, ChamberScanSeconds after the last one.
        /// </summary>
        private static float _chamberNext;
        /// <summary>
        /// The barrel/class key of the last next-round log line, so LogNextPick writes only when
        /// the pick changes.
        /// </summary>
        private static string _lastNextLog = "";

        // Objects already counted this snapshot, so one seen two ways counts once.
        private static readonly HashSet<int> _seen = new HashSet<int>();

        /// <summary>Seconds between scans for a gun's own chambers.</summary>
        internal static float ChamberScanSeconds = 1f;

        /// <summary>A body's actual slot components - listed or not, since a mod can put a slot where the body's list omits one.</summary>
        private static readonly List<FVRQuickBeltSlot> _slotCache = new List<FVRQuickBeltSlot>();

        /// <summary>
        /// Seconds between searches of the body for slot components. _slotNext holds the time the
        /// next search is due.
        /// </summary>
        internal static float SlotScanSeconds = 2f;
        private static float _slotNext;
        /// <summary>
        /// Time of the next listing of the body's own physical objects for fuel, taken
        /// FuelScanSeconds apart.
        /// </summary>
        private static float _fuelBodyNext;
        /// <summary>
        /// Radius in metres of the loose fuel-cell sweep around the head. At 0.01 or below the
        /// sweep is off, and its list is emptied on every call.
        /// </summary>
        internal static float FuelScanRadius;
        private static float _fuelNext;
        /// <summary>
        /// Loose fuel cells found by the last sweep, each listed once and none mounted on a gun.
        /// They are counted on every call until the next sweep replaces them.
        /// </summary>
        private static readonly List<FVRFireArmMagazine> _fuelList = new List<FVRFireArmMagazine>();
        private static readonly List<FVRPhysicalObject> _fuelBody = new List<FVRPhysicalObject>();
        /// <summary>
        /// Overlap buffer for the fuel sweep. OverlapSphereNonAlloc reports no more colliders than
        /// its 128 entries.
        /// </summary>
        private static readonly Collider[] _fuelHits = new Collider[128];

        /// <summary>Seconds between refreshes of the fuel cells found on the body and nearby.</summary>
        internal static float FuelScanSeconds = 2f;

        /// <summary>
        /// Seconds between nearby sweeps in CollectReserve. _nearNext holds the time the next one
        /// is due.
        /// </summary>
        internal static float NearRefreshSeconds = 0.4f;
        private static float _nearNext;

        // Objects the last nearby sweep saw, kept between refreshes.
        private static readonly List<FVRPhysicalObject> _nearList = new List<FVRPhysicalObject>();

        /// <summary>
        /// Overlap buffer for the nearby sweep, holding at most 256 colliders per sweep.
        /// </summary>
        private static readonly Collider[] _nearHits = new Collider[256];
        /// <summary>
        /// The gun and the radius that the cached nearby list was built for. A change to either
        /// forces a new sweep, and the starting radius of -1 makes the first call sweep.
        /// </summary>
        private static FVRFireArm _nearWeapon;
        private static float _nearRadius = -1f;

        // Hold whose encryption progress we are counting, for the running total.
        private static TNH_HoldPoint _encPoint;

        /// <summary>
        /// The phase index of the hold that _encTotal was counted in. A new hold or a new phase
        /// restarts the count at zero.
        /// </summary>
        private static int _encPhase = -1;
        private static int _encTotal;

        // When the last floor log was written.
        private static float _nextHeightLog;

        /// <summary>
        /// The earliest time LogFuelSweep may write again, five seconds after its last line.
        /// </summary>
        private static float _nextFuelLog;

        // Buffer for the downward floor rays.
        private static readonly RaycastHit[] _floorHits = new RaycastHit[32];

        // Weight of each of the game's score counters, and whether it counts.
        private static readonly int[] ScoreWeights = new int[]
        {
            12000,
            12,
            1,
            12,
            300,
            100,
            100,
            100,
            100,
            1,
            250,
            12,
            1,
            1,
            250
        };
        /// <summary>
        /// Read in step with ScoreWeights by index. ScoreFromNums adds a counter times its weight
        /// only where this flag is true, so a weight paired with false never reaches the score.
        /// </summary>
        private static readonly bool[] ScoreCounted = new bool[]
        {
            true,
            true,
            false,
            true,
            true,
            true,
            true,
            false,
            false,
            false,
            false,
            true,
            false,
            false,
            false
        };

        /// <summary>
        /// Builds the failure text from the section, the exception's type name and its message.
        /// Fail uses the exact string as its key, so the same type and message in the same section
        /// count as one failure.
        /// </summary>
        internal static string FailLine(string section, Exception e)
        {
            if (e == null) return section + ": unknown failure";
            return section + ": " + e.GetType().Name + ": " + e.Message;
        }

        // Called once per distinct failure: a HUD section that goes stale is
        // otherwise the least likely thing to get attention, since the game
        // keeps running and nothing crashes.
        internal static void Fail(string section, Exception e)
        {
            string line = FailLine(section, e);
            // A line already reported is dropped without logging, so a section that throws on
            // every frame writes one entry and not one per frame.
            if (_reported.Contains(line)) return;
            // The remembered list stops growing at 32 entries.
            if (_reported.Count < 32) _reported.Add(line);
            // Without a logger the failure is still remembered in _reported, but nothing is
            // written.
            if (H3udPlugin.Log != null)
            {
                H3udPlugin.Log.LogError("HUD data read failed - " + line +
                    " (the " + section + " panel stays empty until this is fixed)");
            }
        }

        public static HudSnapshot Collect(float scanRadiusMetres)
        {
            // A fresh snapshot is built on every call, but Markers points at the shared _markers
            // array. The next Collect overwrites those entries, and MarkerCount, reset here to 0,
            // tells how many of them belong to this snapshot.
            var s = new HudSnapshot();
            s.Markers = _markers;
            s.MarkerCount = 0;
            // weapon and roundType are declared outside the try, so the reserve section gets
            // whatever the weapon section managed to read. If HeldFireArm throws, they stay null
            // and 0, WeaponOk stays false, and CollectReserve returns at once.
            FVRFireArm weapon = null;
            FireArmRoundType roundType = 0;
            try { CollectBody(ref s); } catch (Exception e) { Fail("body", e); }
            try
            {
                weapon = HeldFireArm();
                CollectWeapon(ref s, weapon, out roundType);
            }
            catch (Exception e) { Fail("weapon", e); }
            // This must run after the weapon section. It reads WeaponOk, WeaponMagType,
            // WeaponChambers and IsFuel from the snapshot as that section left it.
            try { CollectReserve(ref s, weapon, roundType, scanRadiusMetres); }
            catch (Exception e) { Fail("reserve", e); }
            // After reserve, which is what fills the fuel reserve this logs.
            try { if (s.IsFuel) LogFuelSweep(s); }
            catch (Exception e) { Fail("fuel log", e); }
            try
            {
                // Which of the gun, the held ammo and the held item has the eye on
                // it: whichever is closest to the head owns the contents panel.
                HudSnapshot am = new HudSnapshot();
                // ammoD and itemD stay at float.MaxValue when nothing of that kind is held. That
                // kind can then win PanelOwner only through its fallbacks.
                float ammoD = float.MaxValue;
                bool ammoOk = CollectHeldAmmo(ref am, out ammoD);
                HudSnapshot it = new HudSnapshot();
                float itemD = float.MaxValue;
                bool itemOk = CollectHeldItem(ref it, out itemD);
                // With no gun held, the weapon distance is the same maximum, so any held ammo or
                // item at a real distance beats it.
                float weaponD = weapon == null ? float.MaxValue : HeadDistance(weapon.transform);
                // Example: the gun is 0.6 m from the head and a magazine in the other hand is 0.4
                // m away, with no item held. The magazine is nearer, PanelOwner returns 1, and the
                // magazine's reading is adopted together with its fit against the gun.
                int owner = PanelOwner(s.WeaponOk, weaponD, ammoOk, ammoD, itemOk, itemD);
                if (owner == 1)
                {
                    // For owner 0 nothing from am or it is copied, so the held fields keep their
                    // defaults and the gun's own numbers fill the panel.
                    AdoptHeld(ref s, am);
                }
                else if (owner == 2)
                {
                    // HeldItemOk here depends on the item having a name, not on the itemOk result.
                    s.HeldItemOk = !string.IsNullOrEmpty(it.HeldItemName);
                    s.HeldItemName = it.HeldItemName;
                    s.HeldItemKind = it.HeldItemKind;
                    s.HeldItemFeature = it.HeldItemFeature;
                    s.HeldItemExtra = it.HeldItemExtra;
                }
            }
            catch (Exception e) { Fail("held item", e); }
            try { CollectTnh(ref s); } catch (Exception e) { Fail("TNH", e); }
            try { CollectHeading(ref s); } catch (Exception e) { Fail("compass", e); }
            return s;
        }

        // Which panel owns the eye: 0 the weapon, 1 the held ammo, 2 the held item.
        internal static int PanelOwner(bool weaponOk, float weaponDist, bool ammoOk, float ammoDist, bool itemOk, float itemDist)
        {
            // Ties go to the weapon because each comparison uses <=. With all three at 0.5 m, the
            // weapon wins.
            if (weaponOk && weaponDist <= ammoDist && weaponDist <= itemDist) return 0;
            if (ammoOk && ammoDist <= itemDist) return 1;
            // Reached when held ammo is absent or farther away than the item.
            if (itemOk) return 2;
            // Reached when ammo is held, no item is held, and the item distance passed in is still
            // smaller than the ammo distance.
            if (ammoOk) return 1;
            // With nothing usable the weapon index is returned even when weaponOk is false, and
            // Collect then leaves the held fields untouched.
            return 0;
        }
        private static void CollectBody(ref HudSnapshot s)
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            // With no player body, BodyOk stays false and Health and MaxHealth stay 0.
            if (body == null) return;
            s.BodyOk = true;
            s.Health = body.Health;
            // A starting health of zero or less falls back to 100, so a Health/MaxHealth ratio
            // never divides by zero.
            s.MaxHealth = body.m_startingHealth > 0f ? body.m_startingHealth : 100f;
        }

        /// <summary>How many rounds this item stands for - 1 for the item itself, plus its proxy rounds.</summary>
        private static int StackSize(FVRFireArmRound round)
        {
            int size = 1;
            try
            {
                // Example: a round carrying three proxy rounds stands for 4. A null proxy list, or
                // an exception while reading it, leaves the size at 1.
                if (round.ProxyRounds != null) size += round.ProxyRounds.Count;
            }
            catch
            {
                // An item with no proxy list still counts as itself.
            }
            return size;
        }

        // Both hands are needed, so this cannot be a right-hand shortcut.
        // The hand components are cached per side, so GetComponent is not
        // paid every frame.
        private static FVRViveHand Hand(bool right)
        {
            // Returns the hand component for one side, or null when there is no body or no bone
            // for that side.
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null) return null;
            var bone = right ? body.RightHand : body.LeftHand;
            if (bone == null) return null;

            // Side index 0 is the right hand and 1 the left, matching the two cache arrays.
            int side = right ? 0 : 1;
            float now = Time.unscaledTime;
            // Keyed on the bone too, not only the timer: a cached hand is only
            // valid for the hand it was found under.
            if (now < _handNext && ReferenceEquals(bone, _handT[side]) && _handC[side] != null)
            {
                // Cache hit: the timer has not expired, the bone is the same object, and a
                // component was found last time.
                return _handC[side];
            }
            // Cache miss: the bone is recorded and searched again. A null search result is stored
            // too, and because the check above needs a non-null component, the next call searches
            // again.
            _handT[side] = bone;
            _handC[side] = bone.GetComponent<FVRViveHand>();
            // Revalidated every second.
            _handNext = now + 1.0f;
            return _handC[side];
        }

        public static FVRFireArm HeldFireArm()
        {
            // Both hands are read each time, because a gun may be held in either or both.
            FVRFireArm right = FireArmIn(true);
            FVRFireArm left = FireArmIn(false);
            if (right == null) return left;
            if (left == null) return right;
            // The same gun held in both hands counts once. For two different guns, the higher
            // AimScore wins, and equal scores pick the right hand's gun.
            if (ReferenceEquals(right, left)) return right;

            // Holding two guns: the one more squarely in front of you is the one
            // the numbers mean.
            return AimScore(left) > AimScore(right) ? left : right;
        }

        // How squarely a gun sits in front of the head - 1 is dead ahead, 0 is to
        // either side, negative is behind.
        private static float AimScore(FVRFireArm fa)
        {
            // The result is the cosine between the head's forward direction and the direction to
            // the gun. Straight ahead gives 1, and a gun at 90 degrees to one side gives 0.
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (body == null || body.Head == null) return 0f;
                Vector3 head = body.Head.position;
                Vector3 to = fa.transform.position - head;
                // A gun within 1 cm of the head centre (sqrMagnitude under 0.0001) has no usable
                // direction, so it scores 0.
                if (to.sqrMagnitude < 0.0001f) return 0f;
                return Vector3.Dot(to.normalized, body.Head.forward);
            }
            catch
            {
                // Any exception scores 0, the same as a gun directly to one side.
                return 0f;
            }
        }
        private static FVRFireArm FireArmIn(bool right)
        {
            FVRViveHand hand = Hand(right);
            // Only the hand's current interactable is looked at. Anything held that is not an
            // FVRFireArm gives null.
            if (hand == null || hand.CurrentInteractable == null) return null;
            return hand.CurrentInteractable as FVRFireArm;
        }

        private static void CollectWeapon(ref HudSnapshot s, FVRFireArm fa, out FireArmRoundType roundType)
        {
            // roundType is 0 when no gun is held. CollectReserve never uses it then, because
            // WeaponOk stays false.
            roundType = 0;
            if (fa == null)
            {
                return;
            }
            s.WeaponOk = true;
            roundType = fa.RoundType;
            s.WeaponRoundType = fa.RoundType;
            s.WeaponMagType = fa.MagazineType;
            s.WeaponClipType = fa.ClipType;
            s.WeaponName = WeaponName(fa);

            FVRFireArm right = FireArmIn(true);
            FVRFireArm left = FireArmIn(false);
            bool two = right != null && left != null && !ReferenceEquals(right, left);
            s.TwoWeapons = two;
            // HandTag is 1 only when two different guns are held and the one being shown is in the
            // left hand. A single gun in the left hand still gets 0.
            s.HandTag = two && ReferenceEquals(fa, left) ? 1 : 0;

            if (fa.Magazine != null)
            {
                s.HasMag = true;
                // Read straight from the loaded magazine, with no check against the gun's calibre.
                s.MagRounds = fa.Magazine.m_numRounds;
                s.MagCapacity = fa.Magazine.m_capacity;
                // A fuel tank sits in the weapon's own magazine slot.
                if (IsFuelMag(fa.Magazine))
                {
                    s.IsFuel = true;
                    // FuelHasPercent follows GameCompat.HasStartingFuel. With a full-tank value
                    // the panel can use FuelPercent, and without one only the raw FuelAmount means
                    // anything.
                    s.FuelHasPercent = GameCompat.HasStartingFuel;
                    s.FuelPercent = FuelPercentOf(fa.Magazine);
                    s.FuelAmount = FuelRawOf(fa.Magazine);
                }
            }
            if (fa.Clip != null)
            {
                s.HasClip = true;
                s.ClipRounds = fa.Clip.m_numRounds;
                s.ClipCapacity = fa.Clip.m_capacity;
            }
            // Live rounds in the gun's listed chambers; a spent case does not count.
            if (fa.FChambers != null)
            {
                // ChamberCount counts every listed chamber, loaded or not, while ChamberLive
                // counts only those holding an unspent round.
                s.ChamberCount = fa.FChambers.Count;
                for (int i = 0; i < fa.FChambers.Count; i++)
                {
                    var ch = fa.FChambers[i];
                    if (ch == null || ch.m_round == null || ch.IsSpent)
                    {
                        continue;
                    }
                    s.ChamberLive++;
                }
            }
            // A belt-fed gun carries the rest of its rounds in the belt.
            if (fa.UsesBelts || fa.UsesBeltBoxes || fa.HasBelt)
            {
                s.HasBelt = true;
                int n;
                // BeltRounds is set only when GameCompat.BeltRounds reports success. Otherwise it
                // stays 0 while HasBelt is still true.
                if (GameCompat.BeltRounds(fa.BeltDD, out n)) s.BeltRounds = n;
                // The belt may hang into a box magazine, which is its own object -
                // and when the reserve counts that box, the belt rounds on the gun
                // come from the same place, so the gun must not count them twice.
                try { s.BeltInBox = fa.Magazine != null && fa.Magazine.IsBeltBox; }
                catch { }
            }
            // WeaponChambers returns every chamber component under the gun, the listed ones
            // included, which is why IsFiringChamber screens them out below.
            FVRFireArmChamber[] chambers = WeaponChambers(fa);
            if (chambers != null)
            {
                for (int i = 0; i < chambers.Length; i++)
                {
                    var ch = chambers[i];
                    // The listed chambers were counted above, so only the gun's
                    // other chambers of its own calibre count here.
                    if (ch == null || ch.m_round == null || ch.IsSpent || IsFiringChamber(fa, ch))
                    {
                        continue;
                    }
                    // Chambers under the gun that hold another calibre add nothing to
                    // WeaponChambers, which CollectReserve later adds to the reserve.
                    if (ch.m_round.RoundType != roundType)
                    {
                        continue;
                    }
                    s.WeaponChambers++;
                }
            }

            // The sblp and the flamethrower run on fuel even when no loaded
            // magazine reads as a fuel cell.
            if (!s.IsFuel && (fa is sblp || fa is FlameThrower))
            {
                // FuelPercent is 0 here because no loaded fuel-cell magazine was found to measure.
                // FuelAmount is still read from any magazine that is present.
                s.IsFuel = true;
                s.FuelHasPercent = GameCompat.HasStartingFuel;
                s.FuelPercent = 0;
                if (fa.Magazine != null) s.FuelAmount = FuelRawOf(fa.Magazine);
            }

            // No magazine, no clip, no belt and no chamber means there is nothing
            // in this weapon to load at all.
            s.NoAmmoModel = !s.HasMag && !s.HasClip && !s.HasBelt &&
                            (fa.FChambers == null || fa.FChambers.Count == 0);

            // LogWeaponShape writes only when debug logging is on and the held gun has changed
            // since its last line.
            LogWeaponShape(fa);
            // The next round, not the type the gun runs on.
            FireArmRoundClass cls;
            // The chambers are read before the magazine. A gun whose chamber holds a different
            // round class from its magazine therefore shows the chamber's class.
            if (NextRoundClass(fa, out cls))
            {
                s.RoundName = RoundName(roundType, cls);
            }
            else
            {
                // When nothing is loaded anywhere, only the calibre name is shown.
                s.RoundName = CaliberName(roundType);
            }
        }

        /// <summary>True when this chamber is on the gun's own chamber list, which
        /// is counted separately.</summary>
        private static bool IsFiringChamber(FVRFireArm fa, FVRFireArmChamber ch)
        {
            // Chambers are matched by object identity, not by contents, so two chambers with the
            // same round are still told apart.
            if (fa.FChambers == null) return false;
            for (int i = 0; i < fa.FChambers.Count; i++)
            {
                if (ReferenceEquals(fa.FChambers[i], ch)) return true;
            }
            return false;
        }

        /// <summary>The gun's cylinder, if it has one, cached per gun.</summary>
        private static RevolverCylinder CylinderOf(FVRFireArm fa)
        {
            // Keyed on the gun only, so the cylinder search runs once for each new gun held,
            // whatever it finds.
            if (ReferenceEquals(fa, _cylGun)) return _cylCache;
            _cylGun = fa;
            // GetComponentInChildren with no argument searches the gun itself and its active
            // children.
            _cylCache = fa.GetComponentInChildren<RevolverCylinder>();
            return _cylCache;
        }

        // Logs which barrel was read for the next round, once per change.
        private static void LogNextPick(int barrel, FireArmRoundClass cls)
        {
            // Writes nothing unless a logger exists and DebugHeights is on.
            if (H3udPlugin.Log == null || !H3udPlugin.DebugHeights) return;
            string key = barrel.ToString() + "/" + cls;
            if (key == _lastNextLog) return;
            _lastNextLog = key;
            H3udPlugin.Log.LogInfo("next round: barrel " + barrel + " class " + cls);
        }

        // One line per gun, each time the held gun changes.
        private static void LogWeaponShape(FVRFireArm fa)
        {
            if (H3udPlugin.Log == null || !H3udPlugin.DebugHeights) return;
            // The key is the gun's instance ID. Picking a gun up again after holding another one
            // writes its line again.
            int key = fa.GetInstanceID();
            if (key == _lastLoggedWeapon) return;
            _lastLoggedWeapon = key;

            string mags = "";
            int magCount = 0;
            // Break-action barrels, each with its load and hammer state.
            BreakActionWeapon def = fa as BreakActionWeapon;
            if (def != null && def.Barrels != null)
            {
                magCount = def.Barrels.Length;
                mags = " fireAll=" + def.FireAllBarrels + " cur=" + def.m_curBarrel;
                for (int k = 0; k < def.Barrels.Length; k++)
                {
                    var b = def.Barrels[k];
                    // Each barrel reads "?" when missing, "L:" plus its class abbreviation when it
                    // holds a live round, "SPENT" when it is full with a spent case, and "empty"
                    // otherwise, followed by "+cocked" when its hammer is cocked.
                    string ch = b == null ? "?" :
                        (b.Chamber != null && b.Chamber.IsFull && !b.Chamber.IsSpent
                            ? "L:" + (b.Chamber.m_round != null ? HudMath.RoundClassAbbrev(b.Chamber.m_round.RoundClass.ToString()) : "?")
                            : (b.Chamber != null && b.Chamber.IsFull ? "SPENT" : "empty"))
                        + (b.m_isHammerCocked ? "+cocked" : "");
                    mags += " b" + k + "=" + ch;
                }
            }
            H3udPlugin.Log.LogInfo("weapon shape: class=" + fa.GetType().Name +
                " chambers=" + (fa.FChambers == null ? 0 : fa.FChambers.Count) +
                " barrels=" + magCount +
                " cylinder=" + (CylinderOf(fa) != null) +
                mags);
        }

        // Which derringer barrel fires next: the first loaded one from the
        // current barrel on, wrapping round; -1 when none is loaded.
        public static int DerringerBarrelPick(int curBarrel, int barrelCount, int loadedMask)
        {
            // With no barrels at all, there is nothing to pick.
            if (barrelCount <= 0) return -1;
            // A current barrel outside the range is clamped. Example: curBarrel 5 with 3 barrels
            // starts the search at barrel 2.
            int start = Mathf.Clamp(curBarrel, 0, barrelCount - 1);
            // Example: curBarrel 1, 3 barrels, loadedMask 0b001. Barrel 1 and barrel 2 are empty,
            // the search wraps round, and barrel 0 is returned.
            for (int step = 0; step < barrelCount; step++)
            {
                int i = (start + step) % barrelCount;
                // Bit i of loadedMask marks barrel i as loaded.
                if ((loadedMask & (1 << i)) != 0)
                {
                    return i;
                }
            }
            return -1;
        }

        // Which break-action barrel to read next: a cocked loaded barrel first,
        // else any loaded barrel; -1 when nothing is loaded.
        public static int BreakActionBarrelIndex(int cockedMask, int loadedMask, int barrelCount)
        {
            if (barrelCount <= 0) return -1;
            // First pass: a barrel counts only when both its cocked and loaded bits are set.
            // Example: cocked 0b01, loaded 0b10. This pass finds nothing, and the second pass
            // returns 1.
            for (int i = 0; i < barrelCount; i++)
            {
                if ((cockedMask & (1 << i)) != 0 && (loadedMask & (1 << i)) != 0)
                {
                    return i;
                }
            }
            // Second pass: the lowest loaded barrel, whether or not it is cocked.
            for (int i = 0; i < barrelCount; i++)
            {
                if ((loadedMask & (1 << i)) != 0)
                {
                    return i;
                }
            }
            return -1;
        }

        // Just the loaded state and class of a chamber.
        private static bool LiveClass(FVRFireArmChamber ch, out FireArmRoundClass cls)
        {
            // cls is left at 0 for an empty or spent chamber, and the false result tells callers
            // to ignore it.
            cls = 0;
            if (ch == null || ch.m_round == null || ch.IsSpent) return false;
            cls = ch.m_round.RoundClass;
            return true;
        }

        // What the gun is actually holding next, not the type it was made for:
        // chambers first (derringer barrels, break-action barrels, the cylinder's
        // current chamber, then any chamber), then the magazine, then the clip.
        private static bool NextRoundClass(FVRFireArm fa, out FireArmRoundClass cls)
        {
            // Every check below sits inside the FChambers test, so a gun with no listed chambers
            // goes straight to the magazine and then the clip.
            cls = 0;
            if (fa.FChambers != null && fa.FChambers.Count > 0)
            {
                // A derringer keeps its chambers on its own barrel list.
                var dd = fa as Derringer;
                // The derringer branch runs only when the gun has its own barrel list. If no
                // loaded barrel is found, control falls through to the break-action, cylinder and
                // plain chamber checks.
                if (dd != null && dd.Barrels != null && dd.Barrels.Count > 0)
                {
                    int loaded = 0;
                    // The loop stops at MaxMarkers barrels, so each barrel's bit stays within the
                    // int mask.
                    for (int i = 0; i < dd.Barrels.Count && i < MaxMarkers; i++)
                    {
                        FireArmRoundClass c;
                        var b = dd.Barrels[i];
                        if (b != null && LiveClass(b.Chamber, out c)) loaded |= 1 << i;
                    }
                    int pick = DerringerBarrelPick(dd.m_curBarrel, dd.Barrels.Count, loaded);
                    // The picked barrel is read again through LiveClass to get its class. The loop
                    // above only recorded whether each barrel was loaded.
                    if (pick >= 0 && LiveClass(dd.Barrels[pick].Chamber, out cls))
                    {
                        LogNextPick(pick, cls);
                        return true;
                    }
                }
                var def = fa as BreakActionWeapon;
                // A gun with FireAllBarrels set skips the barrel pick and falls through to the
                // cylinder and plain chamber checks.
                if (def != null && def.Barrels != null && !def.FireAllBarrels)
                {
                    int cocked = 0, loaded = 0;
                    for (int i = 0; i < def.Barrels.Length && i < MaxMarkers; i++)
                    {
                        var b = def.Barrels[i];
                        if (b == null) continue;
                        FireArmRoundClass c;
                        if (LiveClass(b.Chamber, out c)) loaded |= 1 << i;
                        if (b.m_isHammerCocked) cocked |= 1 << i;
                    }
                    int pick = BreakActionBarrelIndex(cocked, loaded, def.Barrels.Length);
                    if (pick >= 0 && LiveClass(def.Barrels[pick].Chamber, out cls))
                    {
                        LogNextPick(pick, cls);
                        return true;
                    }
                }
                var cyl = CylinderOf(fa);
                if (cyl != null)
                {
                    // The index from GetClosestChamberIndex must also lie within FChambers,
                    // because it is used to index that list.
                    int idx = cyl.GetClosestChamberIndex();
                    if (idx >= 0 && idx < fa.FChambers.Count && LiveClass(fa.FChambers[idx], out cls))
                    {
                        return true;
                    }
                }
                // Last chamber fallback: the first live listed chamber, in list order.
                for (int i = 0; i < fa.FChambers.Count; i++)
                {
                    if (LiveClass(fa.FChambers[i], out cls)) return true;
                }
            }
            if (fa.Magazine != null && fa.Magazine.LoadedRounds != null)
            {
                var rs = fa.Magazine.LoadedRounds;
                // The walk goes down from the top loaded slot. Example: m_numRounds 5 with 30
                // slots starts at index 4, and the first non-null entry gives the class.
                for (int i = Mathf.Min(fa.Magazine.m_numRounds, rs.Length) - 1; i >= 0; i--)
                {
                    if (rs[i] != null) { cls = rs[i].LR_Class; return true; }
                }
            }
            if (fa.Clip != null && fa.Clip.LoadedRounds != null)
            {
                // The clip is read the same way as the magazine, and only when no chamber or
                // magazine gave a class.
                var rs = fa.Clip.LoadedRounds;
                for (int i = Mathf.Min(fa.Clip.m_numRounds, rs.Length) - 1; i >= 0; i--)
                {
                    if (rs[i] != null) { cls = rs[i].LR_Class; return true; }
                }
            }
            return false;
        }

        // Everything the player is carrying that could still feed the gun.

        private static void CollectReserve(ref HudSnapshot s, FVRFireArm weapon, FireArmRoundType roundType, float scanRadius)
        {
            // The whole reserve is skipped when no gun is held, since there is no calibre to match
            // against.
            if (!s.WeaponOk) return;
            // _seen is cleared once per pass. An object reached by several of the routes below,
            // such as a quickbelt slot and the nearby sweep, is counted only once.
            _seen.Clear();

            // What is already in the gun beyond its listed chambers counts too.
            s.ReserveRounds += s.WeaponChambers;

            // Ammo seated in the weapon's own secondary magazine slots is ammo for
            // that gun and is in no container list below.
            if (weapon != null && weapon.SecondaryMagazineSlots != null)
            {
                var slots = weapon.SecondaryMagazineSlots;
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == null || slots[i].Magazine == null) continue;
                    // allowMounted is true here because these magazines name the gun as their
                    // FireArm. Without it, CountItem would reject them as mounted.
                    CountItem(slots[i].Magazine, ref s, roundType, true);
                }
            }

            var body = GM.CurrentPlayerBody;
            // With no body, only the gun's extra chambers and its secondary magazine slots have
            // been counted.
            if (body == null) return;

            // Quickbelt slots are walked directly, since that is where spare
            // magazines and strips are normally carried.
            var quick = body.QuickbeltSlots;
            if (quick != null)
            {
                for (int i = 0; i < quick.Count; i++)
                {
                    var qs = quick[i];
                    if (qs == null) continue;
                    // CurObject and HeldObject are both tried. When they are the same object,
                    // _seen drops the second one.
                    CountItem(qs.CurObject, ref s, roundType);
                    // And the object the slot is holding, if any.
                    CountItem(qs.HeldObject as FVRPhysicalObject, ref s, roundType);
                }
            }

            // The body's slot components, found again every SlotScanSeconds, so a
            // slot that is not on the body's list still counts.
            if (_slotCache == null || Time.unscaledTime >= _slotNext)
            {
                // When the budget is refused, _slotNext is left as it is, so the search is tried
                // again on the next call and the previous list stays in use meanwhile.
                if (ScanBudget.Take(0.08f))
                {
                    _slotNext = Time.unscaledTime + SlotScanSeconds;
                    body.GetComponentsInChildren<FVRQuickBeltSlot>(true, _slotCache);
                }
            }
            var compSlots = _slotCache;
            // The cached slots are counted on every call, not only on the calls that refresh them.
            // Objects already counted from the body's list are skipped by _seen.
            for (int i = 0; i < compSlots.Count; i++)
            {
                var qs = compSlots[i];
                if (qs == null) continue;
                CountItem(qs.CurObject, ref s, roundType);
                CountItem(qs.HeldObject as FVRPhysicalObject, ref s, roundType);
            }
            // Fuel only: every physical object in the body's hierarchy, and fuel
            // cells lying within FuelScanRadius of the head.
            if (s.IsFuel)
            {
                // The body's physical objects are listed again at most once every FuelScanSeconds,
                // and only with scan budget. In between, the old list is counted.
                if (Time.unscaledTime >= _fuelBodyNext && ScanBudget.Take(0.08f))
                {
                    _fuelBodyNext = Time.unscaledTime + FuelScanSeconds;
                    _fuelBody.Clear();
                    body.GetComponentsInChildren<FVRPhysicalObject>(true, _fuelBody);
                }
                for (int i = 0; i < _fuelBody.Count; i++)
                    CountItem(_fuelBody[i], ref s, roundType);
                // A radius of zero switches the nearby fuel sweep off.
                var fuelHead = body.Head;
                float now = Time.unscaledTime;
                // A radius of 0.01 or less empties the list, so no stale nearby cells stay counted
                // after the sweep is switched off.
                if (FuelScanRadius <= 0.01f)
                {
                    _fuelList.Clear();
                }
                else if (now >= _fuelNext && fuelHead != null && ScanBudget.Take(0.08f))
                {
                    _fuelNext = now + FuelScanSeconds;
                    _fuelList.Clear();
                    int n = Physics.OverlapSphereNonAlloc(fuelHead.position, FuelScanRadius,
                        _fuelHits, ~0, QueryTriggerInteraction.Collide);
                    for (int i = 0; i < n; i++)
                    {
                        var col = _fuelHits[i];
                        if (col == null) continue;
                        // A cell mounted on a gun is part of that gun.
                        var hm = col.GetComponent<FVRFireArmMagazine>();
                        // The magazine must sit on the collider's own GameObject. A cell that a
                        // gun is still wearing is skipped.
                        if (hm == null || hm.FireArm != null) continue;
                        // The Contains check keeps a cell that has several colliders in the list
                        // only once.
                        if (IsFuelMag(hm) && !_fuelList.Contains(hm))
                            _fuelList.Add(hm);
                    }
                }
                for (int i = 0; i < _fuelList.Count; i++)
                    CountItem(_fuelList[i], ref s, roundType);
            }
            // Whatever is held in either hand, unless it is a gun.
            var rh = Hand(true);
            // A held magazine, clip, round, speedloader or belt segment counts as reserve. A held
            // gun never does, whichever hand holds it.
            if (rh != null && rh.CurrentInteractable != null && !(rh.CurrentInteractable is FVRFireArm))
            {
                CountItem(rh.CurrentInteractable as FVRPhysicalObject, ref s, roundType);
            }
            var lh = Hand(false);
            if (lh != null && lh.CurrentInteractable != null && !(lh.CurrentInteractable is FVRFireArm))
            {
                CountItem(lh.CurrentInteractable as FVRPhysicalObject, ref s, roundType);
            }
            Transform head = body.Head;
            if (head == null)
            {
                // Without a head there is no centre for the nearby sweep, so the reserve stops
                // here.
                return;
            }

            // A zero radius switches the nearby sweep off.
            if (scanRadius <= 0.01f)
            {
                return;
            }

            // The nearby sweep is cached and refreshed every NearRefreshSeconds, or
            // at once when the gun or the radius changes.
            float now2 = Time.unscaledTime;
            // A new sweep is due when the interval has passed, the held gun has changed, or the
            // radius has moved by more than 0.001 m.
            if (_nearList == null || now2 >= _nearNext || !ReferenceEquals(_nearWeapon, weapon) ||
                Mathf.Abs(_nearRadius - scanRadius) > 0.001f)
            {
                // Skipped frames leave the cached list in place, so a delay here
                // only stretches the refresh interval - it never invents an item.
                if (ScanBudget.Take(0.08f))
                {
                    _nearWeapon = weapon;
                    _nearRadius = scanRadius;
                    _nearNext = now2 + NearRefreshSeconds;
                    _nearList.Clear();
                    Perf.Start();
                    int n = Physics.OverlapSphereNonAlloc(head.position, scanRadius,
                        _nearHits, ~0, QueryTriggerInteraction.Collide);
                    for (int i = 0; i < n; i++)
                    {
                        var col = _nearHits[i];
                        if (col == null) continue;
                        var phys = col.GetComponentInParent<FVRPhysicalObject>();
                        // GetComponentInParent maps each collider to the physical object that owns
                        // it. The held gun and objects already in the list are dropped.
                        if (phys == null || ReferenceEquals(phys, weapon) || _nearList.Contains(phys)) continue;
                        _nearList.Add(phys);
                    }
                    Perf.Stop("reserve-scan", n);
                }
            }
            // Objects destroyed since the sweep compare equal to null through Unity's overloaded
            // ==, so CountItem ignores them.
            for (int i = 0; i < _nearList.Count; i++)
            {
                CountItem(_nearList[i], ref s, roundType);
            }
        }

        // All chamber components under the gun, cached per gun and refreshed
        // every ChamberScanSeconds when the scan budget allows.
        private static FVRFireArmChamber[] WeaponChambers(FVRFireArm fa)
        {
            // Re-found at once when the gun changes.
            float now = Time.unscaledTime;
            // A new gun is always scanned at once, without asking the scan budget, so its first
            // reading is never empty.
            if (!ReferenceEquals(_chamberWeapon, fa))
            {
                _chamberWeapon = fa;
                _chamberNext = now + ChamberScanSeconds;
                _chamberCache = fa.GetComponentsInChildren<FVRFireArmChamber>(true) ?? new FVRFireArmChamber[0];
                return _chamberCache;
            }
            // Within the interval the cached array is returned as it is.
            if (_chamberCache != null && now < _chamberNext)
            {
                return _chamberCache;
            }
            // Without budget this frame, the previous answer stands.
            if (!ScanBudget.Take(0.08f)) return _chamberCache ?? new FVRFireArmChamber[0];
            // The budget was granted: the next scan is scheduled and the gun is searched again,
            // inactive children included.
            _chamberNext = now + ChamberScanSeconds;
            _chamberCache = fa.GetComponentsInChildren<FVRFireArmChamber>(true) ?? new FVRFireArmChamber[0];
            return _chamberCache;
        }

        private static void CountItem(FVRPhysicalObject obj, ref HudSnapshot s, FireArmRoundType roundType)
        {
            // All sweeping callers come here, and they reject magazines and clips that are mounted
            // on a gun.
            CountItem(obj, ref s, roundType, false);
        }

        // allowMounted is for the gun's own secondary magazine slots. Every other
        // caller is sweeping other objects, and a magazine a gun is still
        // wearing is part of that gun, not reserve.
        private static void CountItem(FVRPhysicalObject obj, ref HudSnapshot s, FireArmRoundType roundType, bool allowMounted)
        {
            // A destroyed Unity object also compares equal to null here.
            if (obj == null) return;
            if (obj is FVRFireArm) return; // never count a gun as ammo
            // HashSet.Add returns false for an instance ID that was already added, which drops the
            // object on its second route.
            if (!_seen.Add(obj.GetInstanceID())) return; // already counted this pass

            var mag = obj as FVRFireArmMagazine;
            if (mag != null)
            {
                // FireArm names the gun the magazine is mounted on.
                if (!allowMounted && mag.FireArm != null) return;

                // The fuel test comes before the calibre test, so a fuel cell is judged on its
                // magazine format and never on its RoundType.
                if (IsFuelMag(mag))
                {
                    // A cell only counts where its format matches the gun's,
                    // unless either of them declares none.
                    if (s.WeaponMagType != FireArmMagazineType.mNone
                        && mag.MagazineType != FireArmMagazineType.mNone
                        && mag.MagazineType != s.WeaponMagType)
                    {
                        // Example: the gun declares format A and the cell declares format B, so
                        // the cell is skipped. If either side is mNone, the cell counts.
                        return;
                    }
                    // An empty cell adds nothing and is not counted in ReserveMags either.
                    if (mag.FuelAmountLeft <= 0f) return;
                    // Without a full-tank value the raw fuel amount is summed
                    // instead of percentages.
                    if (GameCompat.HasStartingFuel)
                    {
                        // Example: two matching cells at 40% and 75% give ReserveFuelPercent 115
                        // and ReserveMags 2.
                        s.ReserveFuelPercent += FuelPercentOf(mag);
                    }
                    else
                    {
                        s.ReserveFuelRaw += mag.FuelAmountLeft;
                    }
                    s.ReserveMags += 1;
                    return;
                }
                // A non-fuel magazine must carry the gun's own calibre.
                if (mag.RoundType != roundType) return;
                // An empty magazine is not reserve.
                if (mag.m_numRounds <= 0) return;
                // Example: two spare magazines of the right calibre holding 12 and 7 rounds add 19
                // to ReserveRounds and 2 to ReserveMags.
                s.ReserveRounds += mag.m_numRounds;
                s.ReserveMags += 1;
                return;
            }

            var clip = obj as FVRFireArmClip;
            if (clip != null)
            {
                if (!allowMounted && clip.FireArm != null) return;
                // A clip adds its rounds but never touches ReserveMags. An empty clip of the right
                // calibre adds 0.
                if (clip.RoundType != roundType) return;
                s.ReserveRounds += clip.m_numRounds;
                return;
            }

            var sl = obj as Speedloader;
            if (sl != null)
            {
                // Count the loaded chambers of the right calibre.
                if (sl.Chambers == null) return;
                // Only loaded chambers of the gun's calibre count. Example: a six-chamber
                // speedloader with four matching rounds adds 4.
                for (int i = 0; i < sl.Chambers.Count; i++)
                {
                    var ch = sl.Chambers[i];
                    if (ch == null || !ch.IsLoaded) continue;
                    if (ch.Type != roundType) continue;
                    s.ReserveRounds += 1;
                }
                return;
            }

            var seg = obj as FVRFireArmBeltSegment;
            if (seg != null)
            {
                // One per round still on the segment, when it carries the gun's calibre.
                if (seg.RoundList == null || seg.RoundType != roundType) return;
                // Each non-null round on the segment adds one.
                for (int i = 0; i < seg.RoundList.Count; i++)
                {
                    if (seg.RoundList[i] != null) s.ReserveRounds += 1;
                }
                return;
            }

            var round = obj as FVRFireArmRound;
            if (round != null)
            {
                // A loose round must be live and of the gun's calibre. It then adds its whole
                // stack through StackSize.
                if (round.RoundType != roundType) return;
                if (round.IsSpent) return;

                // A round item may stand for a stack of rounds.
                s.ReserveRounds += StackSize(round);
            }
        }

        // ----- held item (the thing in your hand that you could load) -----

        private static bool CollectHeldAmmo(ref HudSnapshot s, out float dist)
        {
            // Reads each hand on its own with TryHeldAmmo, keeps the nearer successful reading,
            // and reports its head distance for PanelOwner.
            dist = float.MaxValue;
            var rh = Hand(true);
            var lh = Hand(false);
            // Both hands, and the nearer one wins.
            HudSnapshot R = new HudSnapshot(), L = new HudSnapshot();
            float dr = float.MaxValue, dl = float.MaxValue;
            bool ok_r = rh != null && TryHeldAmmo(rh, ref R, out dr);
            bool ok_l = lh != null && TryHeldAmmo(lh, ref L, out dl);
            if (!ok_r && !ok_l) return false;
            // With both hands holding ammo, PreferRight picks the nearer one, so the right hand
            // wins a tie.
            HudSnapshot pick = !ok_r ? L : (!ok_l ? R : (PreferRight(dr, dl) ? R : L));
            // dist always belongs to the reading chosen above. Example: right 0.3 m and left 0.5 m
            // pick the right hand, with dist 0.3.
            dist = ok_r && ok_l ? Mathf.Min(dr, dl) : (ok_r ? dr : dl);
            CopyHeld(ref s, pick);
            return true;
        }

        // The urgency of one of the debug samples, so the debug overlay can show
        // every state on demand.
        public static int UrgencyFor(int kind)
        {
            // Any kind outside 1 to 8 scores the default sample.
            HudSnapshot s;
            switch (kind)
            {
                case 1: s = HudDebug.SampleLowAmmo(); break;
                case 2: s = HudDebug.SampleEmptyAmmo(); break;
                case 3: s = HudDebug.SampleNoAmmo(); break;
                case 4: s = HudDebug.SampleSingleShot(true); break;
                case 5: s = HudDebug.SampleSingleShot(false); break;
                case 6: s = HudDebug.SampleFuelRaw(0, 26f); break;   // raw-fuel game, present, low
                case 7: s = HudDebug.SampleFuelRaw(0, 0f); break;    // raw-fuel game, spent - no bar to show
                case 8: s = HudDebug.SampleFuelRaw(42, 26f); break;  // headroom game, in use
                default: s = HudDebug.Sample(); break;
            }
            // The chosen sample is scored by AmmoState.Urgency, the same scoring that live
            // snapshots get.
            return AmmoState.Urgency(s);
        }


        public static bool PreferRight(float distRight, float distLeft)
        {
            // Right wins unless the left is strictly nearer. Example: both at 0.4 m gives true.
            return distLeft >= distRight;
        }

        private static bool CollectHeldItem(ref HudSnapshot into, out float dist)
        {
            // The right hand is checked first, and the strict < below keeps it on a tie.
            float d = float.MaxValue;
            FVRPhysicalObject best = null;
            for (int h = 0; h < 2; h++)
            {
                var hand = Hand(h == 0);
                if (hand == null) continue;
                // An interactable that is not an FVRPhysicalObject is skipped.
                var it = hand.CurrentInteractable as FVRPhysicalObject;
                if (it == null) continue;
                // Guns and ammo belong to the other panels.
                if (it is FVRFireArm || it is FVRFireArmMagazine || it is FVRFireArmClip ||
                    it is FVRFireArmRound || it is Speedloader || it is FVRFireArmBeltSegment) continue;
                float dd = HeadDistance(it.transform);
                if (dd < d) { d = dd; best = it; }
            }
            dist = d;
            if (best == null) return false;

            // The item's wrapper names and categorises it.
            FVRObject m = best.ObjectWrapper;
            // The wrapper's display name is used when present, otherwise the GameObject's name as
            // it stands.
            into.HeldItemName = m != null && !string.IsNullOrEmpty(m.DisplayName)
                ? m.DisplayName : best.name;
            // Without a wrapper the kind reads "ITEM". With one, the category enum is split into
            // words, so MeleeWeapon becomes "MELEE WEAPON".
            into.HeldItemKind = m != null ? SplitWords(m.Category.ToString()) : "ITEM";
            into.HeldItemFeature = string.Empty;
            into.HeldItemExtra = string.Empty;

            // An attachment shows its feature tag and its mount type.
            var att = best as FVRFireArmAttachment;
            if (att != null)
            {
                // The feature tag is shown only when the wrapper exists and the tag is not None.
                if (m != null && m.TagAttachmentFeature != FVRObject.OTagAttachmentFeature.None)
                {
                    into.HeldItemFeature = SplitWords(m.TagAttachmentFeature.ToString());
                }
                // An attachment returns here after filling Extra with its mount type, so the melee
                // and thrown tags below never apply to it.
                into.HeldItemExtra = SplitWords(att.Type.ToString());
                return true;
            }
            // Without a wrapper, only the name and the "ITEM" kind are filled.
            if (m == null) return true;

            // Melee and thrown items show their own tags.
            switch (m.Category)
            {
                // For any other category, Feature and Extra stay empty.
                case FVRObject.ObjectCategory.MeleeWeapon:
                    into.HeldItemFeature = Tag(m.TagMeleeStyle);
                    into.HeldItemExtra = Tag(m.TagMeleeHandedness);
                    break;
                case FVRObject.ObjectCategory.Thrown:
                case FVRObject.ObjectCategory.Explosive:
                    into.HeldItemFeature = Tag(m.TagThrownType);
                    into.HeldItemExtra = Tag(m.TagThrownDamageType);
                    break;
            }
            return true;
        }

        // A tag of None shows nothing.
        private static string Tag<T>(T tag) where T : struct
        {
            // Works for any enum tag. A value whose name is "None" shows as an empty string, and
            // any other name is split into words.
            string s = tag.ToString();
            return s == "None" ? string.Empty : SplitWords(s);
        }

        // The game's enum names, split into upper-case words for the HUD.
        private static string SplitWords(string s)
        {
            // Null and empty input give an empty string.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new System.Text.StringBuilder(s.Length + 6);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '_') { b.Append(' '); continue; }
                // A space goes before an upper-case letter whose predecessor is neither upper-case
                // nor an underscore, so "MeleeWeapon" and "Melee_Weapon" give "MELEE WEAPON" while
                // an all-capital run stays one word.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) && s[i - 1] != '_') b.Append(' ');
                b.Append(char.ToUpperInvariant(c));
            }
            return b.ToString();
        }

        private static bool IsFuelMag(FVRFireArmMagazine mag)
        {
            // A null magazine is never fuel.
            if (mag == null) return false;
            // Without the headroom field, FuelAmountLeft is the only number the
            // game has.
            if (!GameCompat.HasStartingFuel) return mag.FuelAmountLeft > 0f;
            // With the full-tank field present, a cell with a positive full-tank value counts as
            // fuel even when empty. CountItem then still drops it because FuelAmountLeft is 0.
            return GameCompat.StartingFuel(mag) > 0f || mag.FuelAmountLeft > 0f;
        }

        // The raw fuel amount, rounded and clamped for display.
        private static int FuelRawOf(FVRFireArmMagazine mag)
        {
            if (mag == null) return 0;
            // Example: 10234.6 gives 9999, and a negative amount gives 0.
            return Mathf.Clamp(Mathf.RoundToInt(mag.FuelAmountLeft), 0, 9999);
        }

        private static int FuelPercentOf(FVRFireArmMagazine mag)
        {
            if (mag == null) return 0;
            // The denominator is the full-tank value when there is one.
            float cap = GameCompat.StartingFuel(mag);
            // Without a full-tank value, the current amount (at least 1) becomes the denominator.
            // Example: 30 left gives 100%, and 0.5 left gives round(0.5 / 1 * 100) = 50%.
            float denom = cap > 0f ? cap : Mathf.Max(mag.FuelAmountLeft, 1f);
            // Example: full tank 200 with 50 left gives 25.
            return Mathf.Clamp(Mathf.RoundToInt(mag.FuelAmountLeft / denom * 100f), 0, 100);
        }

        private static void CopyHeld(ref HudSnapshot dst, HudSnapshot src)
        {
            // Copies only the held-ammo fields. HeldFits and AmmoWins are worked out afterwards in
            // AdoptHeld.
            dst.HeldAmmoOk = src.HeldAmmoOk; dst.HeldAmmoName = src.HeldAmmoName; dst.HeldAmmoTitle = src.HeldAmmoTitle;
            dst.HeldAmmoRound = src.HeldAmmoRound; dst.HeldAmmoRounds = src.HeldAmmoRounds; dst.HeldAmmoCapacity = src.HeldAmmoCapacity;
            dst.HeldKind = src.HeldKind;
            dst.HeldRoundType = src.HeldRoundType; dst.HeldMagType = src.HeldMagType; dst.HeldClipType = src.HeldClipType;
        }

        // Adopt the held reading as the snapshot's working set and judge whether
        // it fits the held gun.
        internal static void AdoptHeld(ref HudSnapshot s, HudSnapshot ammo)
        {
            CopyHeld(ref s, ammo);
            // Set true whatever the copied value was, since the caller adopts this reading only
            // after a hand reported ammo.
            s.HeldAmmoOk = true;
            // LoadCheck gives 1 for a fit, -1 for a mismatch, and 0 when no gun is held.
            s.HeldFits = LoadCheck(s, ammo);
            // A fit or a mismatch is about THIS gun.
            s.AmmoWins = s.WeaponOk;
        }

        internal static int LoadCheck(HudSnapshot gun, HudSnapshot ammo)
        {
            // With no gun there is nothing to compare, so the answer is 0 and not a mismatch.
            if (!gun.WeaponOk) return 0;
            // format before calibre
            switch (ammo.HeldKind)
            {
                case 1: // MAGAZINE
                    // Example: a held magazine with format mNone against a gun that declares a
                    // format gives -1, because one side declares a format and the two differ.
                    if (ammo.HeldMagType != FireArmMagazineType.mNone || gun.WeaponMagType != FireArmMagazineType.mNone)
                    {
                        // Either side declares a magazine format: the formats must match.
                        return ammo.HeldMagType == gun.WeaponMagType ? 1 : -1;
                    }
                    // Only when neither side declares a magazine format does the calibre decide.
                    return ammo.HeldRoundType == gun.WeaponRoundType ? 1 : -1;
                case 2: // CLIP
                    if (ammo.HeldClipType != FireArmClipType.mNone || gun.WeaponClipType != FireArmClipType.mNone)
                    {
                        return ammo.HeldClipType == gun.WeaponClipType ? 1 : -1;
                    }
                    // Neither declares a clip format: calibre decides.
                    return ammo.HeldRoundType == gun.WeaponRoundType ? 1 : -1;
                default: // ROUND or SPEEDLOADER
                    // Loose rounds (kind 4), speedloaders (kind 3) and any other HeldKind are
                    // judged on calibre alone.
                    return ammo.HeldRoundType == gun.WeaponRoundType ? 1 : -1;
            }
        }

        // Distance to the player's head.
        private static float HeadDistance(Transform t)
        {
            // Any missing piece or exception returns float.MaxValue, so that object loses every
            // distance comparison.
            try
            {
                var body = GM.CurrentPlayerBody;
                if (t != null && body != null && body.Head != null)
                {
                    return Vector3.Distance(t.position, body.Head.position);
                }
            }
            catch
            {
            }
            return float.MaxValue;
        }

        private static bool TryHeldAmmo(FVRViveHand hand, ref HudSnapshot s, out float dist)
        {
            dist = float.MaxValue;
            // Kinds are set as magazine 1, clip 2, speedloader 3 and loose round 4, and LoadCheck
            // switches on these values.
            if (hand == null) return false;
            // Magazine, stripper clip, loose round or speedloader, whichever is held.
            var mag = hand.CurrentInteractable as FVRFireArmMagazine;
            if (mag != null)
            {
                s.HeldAmmoOk = true;
                // Fuel cells also take kind 1, so LoadCheck judges them by magazine format like
                // any other magazine.
                s.HeldKind = 1;
                s.HeldMagType = mag.MagazineType;
                s.HeldRoundType = mag.RoundType;
                if (IsFuelMag(mag))
                {
                    bool raw = !GameCompat.HasStartingFuel;
                    s.HeldAmmoName = "FUEL CELL";
                    s.HeldAmmoTitle = AmmoTitle(mag);
                    // Without a full-tank value the count is the raw amount with capacity 0. With
                    // one, it is a percentage out of 100.
                    s.HeldAmmoRounds = raw ? FuelRawOf(mag) : FuelPercentOf(mag);
                    s.HeldAmmoCapacity = raw ? 0 : 100;
                    s.HeldAmmoRound = CaliberName(mag.RoundType);
                    dist = HeadDistance(mag.transform);
                    return true;
                }
                s.HeldAmmoName = "MAGAZINE";
                s.HeldAmmoTitle = AmmoTitle(mag);
                s.HeldAmmoRounds = mag.m_numRounds;
                s.HeldAmmoCapacity = mag.m_capacity;

                // The round class is read from the top loaded round.
                FireArmRoundClass magCls = 0;
                if (mag.LoadedRounds != null)
                {
                    // The top loaded round gives the class, found by walking down from index
                    // m_numRounds - 1 to the first non-null entry.
                    for (int i = Mathf.Min(mag.m_numRounds, mag.LoadedRounds.Length) - 1; i >= 0; i--)
                    {
                        if (mag.LoadedRounds[i] != null) { magCls = mag.LoadedRounds[i].LR_Class; break; }
                    }
                }
                // An empty magazine shows only the calibre, since it has no round class to name.
                s.HeldAmmoRound = mag.m_numRounds > 0
                    ? RoundName(mag.RoundType, magCls) : CaliberName(mag.RoundType);
                dist = HeadDistance(mag.transform);
                return true;
            }

            var clip = hand.CurrentInteractable as FVRFireArmClip;
            if (clip != null)
            {
                s.HeldAmmoOk = true;
                s.HeldKind = 2;
                // The clip format is what LoadCheck compares first for kind 2.
                s.HeldClipType = clip.ClipType;        // what the gun is gated on
                s.HeldRoundType = clip.RoundType;
                s.HeldAmmoName = "STRIP CLIP";
                s.HeldAmmoTitle = AmmoTitle(clip);
                s.HeldAmmoRounds = clip.m_numRounds;
                s.HeldAmmoCapacity = clip.m_capacity;

                FireArmRoundClass clipCls = 0;
                if (clip.LoadedRounds != null)
                {
                    for (int i = Mathf.Min(clip.m_numRounds, clip.LoadedRounds.Length) - 1; i >= 0; i--)
                    {
                        if (clip.LoadedRounds[i] != null) { clipCls = clip.LoadedRounds[i].LR_Class; break; }
                    }
                }
                s.HeldAmmoRound = clip.m_numRounds > 0
                    ? RoundName(clip.RoundType, clipCls) : CaliberName(clip.RoundType);
                dist = HeadDistance(clip.transform);
                return true;
            }

            // A loose live round held in the hand.
            var loose = hand.CurrentInteractable as FVRFireArmRound;
            // A spent round in the hand is not held ammo, so it falls through to the speedloader
            // test and then to false.
            if (loose != null && !loose.IsSpent)
            {
                s.HeldAmmoOk = true;
                s.HeldKind = 4;
                s.HeldRoundType = loose.RoundType;
                s.HeldAmmoName = "ROUNDS";
                // A stacked round reports the whole stack, and capacity 0 marks it as having no
                // fixed maximum.
                s.HeldAmmoRounds = StackSize(loose);
                s.HeldAmmoCapacity = 0;
                s.HeldAmmoRound = RoundName(loose.RoundType, loose.RoundClass);
                dist = HeadDistance(loose.transform);
                return true;
            }
            // A revolver speedloader held in the hand.
            var sl = hand.CurrentInteractable as Speedloader;
            if (sl != null && sl.Chambers != null)
            {
                int loaded = 0;
                FireArmRoundType type = 0;
                FireArmRoundClass cls = 0;
                bool haveType = false;
                // The type comes from the first loaded chamber and the class from the last one.
                // Example: chambers 2 and 5 loaded give chamber 2's type and chamber 5's class.
                for (int i = 0; i < sl.Chambers.Count; i++)
                {
                    var c = sl.Chambers[i];
                    if (c == null || !c.IsLoaded) continue;
                    loaded++;
                    if (!haveType) { type = c.Type; haveType = true; }
                    cls = c.LoadedClass;
                }
                s.HeldAmmoOk = true;
                s.HeldKind = 3;
                // A speedloader with no loaded chamber reports type 0.
                s.HeldRoundType = haveType ? type : 0;
                s.HeldAmmoName = "SPEEDLOADER";
                s.HeldAmmoTitle = AmmoTitle(sl);
                s.HeldAmmoRounds = loaded;
                s.HeldAmmoCapacity = sl.Chambers.Count;
                // With no loaded chamber, the round text is empty because no calibre could be
                // read.
                s.HeldAmmoRound = haveType
                    ? (loaded > 0 ? RoundName(type, cls) : CaliberName(type))
                    : string.Empty;
                dist = HeadDistance(sl.transform);
                return true;
            }

            return false;
        }

        // ---------------------------------------------------------------------
        // heading
        // ---------------------------------------------------------------------

        private static void CollectHeading(ref HudSnapshot s)
        {
            // The head's forward direction is preferred. The main camera is the fallback, and with
            // neither one Heading keeps its default.
            var body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null)
            {
                Vector3 f = body.Head.forward;
                s.Heading = HudMath.YawOf(f);
                return;
            }
            var cam = Camera.main;
            if (cam != null) s.Heading = HudMath.YawOf(cam.transform.forward);
        }

        // ---------------------------------------------------------------------
        // TNH mission state + compass markers
        // ---------------------------------------------------------------------

        private static void CollectTnh(ref HudSnapshot s)
        {
            // Without a mission manager, TnhOk stays false and no markers are added, so
            // MarkerCount stays 0.
            TNH_Manager m = GM.TNH_Manager;
            if (m == null)
            {
                return;
            }
            s.TnhOk = true;

            // PhaseName tells the sandbox apart by its flag
            s.PhaseName = PhaseName(m.Phase);

            // Level, level count and tokens are copied straight from the manager's fields.
            s.Level = m.m_level;
            s.MaxLevels = m.m_maxLevels;
            s.Tokens = m.m_numTokens;
            s.Mult = Multiplier();
            // The score is the weighted sum of the manager's counters times the multiplier from
            // the run's options.
            s.Score = ScoreFromNums(m.Nums, s.Mult);

            // head position
            Transform headT = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            // Hold and supply marker heights are measured from the floor under
            // the player's feet, plus the configured offset.
            Vector3 head = headT != null ? headT.position : Vector3.zero;
            // MarkerOffset comes from the plugin's settings object, and every marker height below
            // adds it.
            float markerOffset = H3udPlugin.S.MarkerOffset;
            // With no head, the position is the origin and the floor is measured from there.
            float feetY = FloorUnderFeet(head);

            bool haveHold = false;
            float curHoldFloor = 0f;
            float hintRef = float.NaN;
            Vector3 curHoldPos = Vector3.zero;

            // hold points { CurHoldPoint; HoldPoints }
            TNH_HoldPoint ch = m.CurHoldPoint;
            var holds = m.HoldPoints;
            s.HoldTotal = holds != null ? holds.Count : 0;
            // HoldNumber is one-based, so the manager's index 0 shows as hold 1.
            s.HoldNumber = m.m_curHoldIndex + 1;

            if (ch != null)
            {
                s.HoldOk = true;
                s.HoldActive = ch.m_isInHold;
                s.HoldStateName = HoldStateName(ch.m_state);
                s.HoldTimer = ch.m_tickDownToFailure;
                s.HoldPhaseNumber = ch.m_phaseIndex;
                s.HoldPhaseTotal = ch.m_maxPhases;

                Vector3 hp = ch.transform.position;
                // The distance is horizontal only, with heights ignored. Example: a hold 30 m away
                // across the ground and 4 m higher reads 30.
                s.HoldDistance = Vector3.Distance(
                    new Vector3(hp.x, 0f, hp.z), new Vector3(head.x, 0f, head.z));
                s.HoldBearing = HudMath.Bearing(head, hp);
                haveHold = true;
                // The hold's floor comes from its spawn nodes, with no rays, so its height does
                // not depend on colliders at the hold.
                curHoldFloor = HoldFloorY(ch);
                curHoldPos = hp;

                // Example: hold floor at 12.0, floor under the feet at 10.5 and offset 0.2 give a
                // hold marker height of 1.7. Kind 0 marks a hold.
                AddMarker(ref s, s.HoldBearing, s.HoldDistance, HudMarkerKind.Hold, curHoldFloor - feetY + markerOffset);
            }

            // supply points { m_activeSupplyPointIndicies, SupplyPoints }
            var sps = m.SupplyPoints;
            var active = m.m_activeSupplyPointIndicies;
            if (sps != null && active != null)
            {
                // The loop stops once the marker array is full, so later supply points get no
                // marker.
                for (int i = 0; i < active.Count && s.MarkerCount < MaxMarkers; i++)
                {
                    int idx = active[i];
                    // An active index outside the supply list is skipped rather than read.
                    if (idx < 0 || idx >= sps.Count) continue;
                    TNH_SupplyPoint sp = sps[idx];
                    if (sp == null) continue;
                    Vector3 sp3 = sp.transform.position;
                    float sd = Vector3.Distance(
                        new Vector3(sp3.x, 0f, sp3.z), new Vector3(head.x, 0f, head.z));
                    float suppFloor = SupplyFloorY(sp);
                    // The first valid supply floor is kept only for the height log.
                    if (float.IsNaN(hintRef)) hintRef = suppFloor;
                    // Supply markers take kind 1, with height measured from the floor under the
                    // feet like the hold.
                    AddMarker(ref s, HudMath.Bearing(head, sp3), sd, HudMarkerKind.Supply, suppFloor - feetY + markerOffset);
                }
            }

            // encryption targets { CurHoldPoint.m_activeTargets } - only the live
            // hold has any, so scan just that one
            if (ch != null)
            {
                var labels = ch.m_activeTargets;
                // Only non-null entries count as alive.
                int alive = 0;
                string firstLabel = null;
                if (labels != null)
                {
                    for (int i = 0; i < labels.Count; i++)
                    {
                        TNH_EncryptionTarget t = labels[i];
                        if (t == null) continue;   // destroyed blanks the entry, never splices
                        alive++;
                        // Only the first live target's type is named, even when targets of several
                        // types are alive.
                        if (firstLabel == null) firstLabel = EncryptionTypeName(t.Type);

                        Vector3 t3 = t.transform.position;
                        float td = Vector3.Distance(
                            new Vector3(t3.x, 0f, t3.z), new Vector3(head.x, 0f, head.z));
                        // Target heights are measured from the eye.
                        AddMarker(ref s, HudMath.Bearing(head, t3), td, HudMarkerKind.Brief, t3.y - head.y + markerOffset);
                    }
                }
                // EncLeft counts live targets, while EncTotal from EncryptionTotal keeps the most
                // seen in this phase.
                s.EncLeft = alive;
                s.EncType = firstLabel;
                s.EncOk = alive > 0;
                s.EncTotal = EncryptionTotal(ch, alive);
            }

            // LogHeights writes at most once every 30 seconds, and only with DebugHeights on.
            LogHeights(head, feetY, haveHold, curHoldFloor, curHoldPos, hintRef);
        }

        // True when asking for the same round name twice gives the cached string.
        internal static bool RoundNameIsCached()
        {
            // The same type and class are asked for twice. Reference equality holds when the
            // second call is answered from _roundNameCache rather than built again.
            string first = RoundName((FireArmRoundType)3, (FireArmRoundClass)1);
            string second = RoundName((FireArmRoundType)3, (FireArmRoundClass)1);
            return ReferenceEquals(first, second);
        }

        // Enum.ToString() per marker allocates several times a frame, so the
        // upper-case names are cached.
        private static readonly Dictionary<int, string> _encTypeCache = new Dictionary<int, string>();

        private static string EncryptionTypeName(TNH_EncryptionType t)
        {
            int key = (int)t;
            string cached;
            // The first lookup of each type builds its upper-case name, and later lookups reuse
            // that same string.
            if (_encTypeCache.TryGetValue(key, out cached)) return cached;
            string name = t.ToString().ToUpperInvariant();
            _encTypeCache[key] = name;
            return name;
        }

        // Most targets seen alive in this hold's current phase, since the live
        // list shrinks as targets are destroyed.
        private static int EncryptionTotal(TNH_HoldPoint hold, int alive)
        {
            // The count restarts at zero whenever the hold object or its phase index changes.
            int phase = hold.m_phaseIndex;
            if (!ReferenceEquals(_encPoint, hold) || _encPhase != phase)
            {
                _encPoint = hold;
                _encPhase = phase;
                _encTotal = 0;
            }
            // The count only grows within a phase. Example: 3 targets alive, then 2 after one is
            // destroyed, still reports 3.
            if (alive > _encTotal) _encTotal = alive;
            return _encTotal;
        }

        // Once every five seconds while debugging: what the fuel reserve found in
        // the body's slots and nearby.
        private static void LogFuelSweep(HudSnapshot s)
        {
            // Writes nothing unless a logger exists and DebugHeights is on, and then at most once
            // every five seconds.
            if (H3udPlugin.Log == null || !H3udPlugin.DebugHeights) return;
            if (Time.unscaledTime < _nextFuelLog) return;
            _nextFuelLog = Time.unscaledTime + 5f;

            string held = "";
            int withCell = 0, listed = 0, live = 0;
            try
            {
                var body = GM.CurrentPlayerBody;
                if (body != null)
                {
                    if (body.QuickbeltSlots != null) listed = body.QuickbeltSlots.Count;
                    // The same cached component list the reserve count reads,
                    // so this line is about what the count actually walked.
                    if (_slotCache.Count == 0 && ScanBudget.Take(0.08f))
                        body.GetComponentsInChildren<FVRQuickBeltSlot>(true, _slotCache);
                    // Reads the same list the reserve count walked. It is searched here only when
                    // that list is still empty and the budget allows.
                    var slots = _slotCache;
                    live = slots.Count;
                    // At most the first 12 slots are described, which keeps the line short.
                    for (int i = 0; i < slots.Count && i < 12; i++)
                    {
                        var qs = slots[i];
                        if (qs == null) continue;
                        var a = qs.CurObject as FVRFireArmMagazine;
                        var b = qs.HeldObject as FVRFireArmMagazine;
                        var m = a != null ? a : b;
                        string who = qs.CurObject != null ? qs.CurObject.GetType().Name
                            : (qs.HeldObject != null ? qs.HeldObject.GetType().Name : "empty");
                        // A slot without a magazine shows its object's type name or "empty". A
                        // slot with one shows its fuel, full-tank value and format, and adds to
                        // withCell.
                        if (m == null)                     held += " [" + i + ":" + who + "]";
                        else { withCell++;                 held += " [" + i + ":" + m.GetType().Name +
                               " fuel=" + m.FuelAmountLeft.ToString("0") +
                               "/" + GameCompat.StartingFuel(m).ToString("0") +
                               " type=" + m.MagazineType + "]"; }
                    }
                }
            }
            catch { }

            // The reserve is shown as a percentage or as a rounded raw amount, matching how
            // CountItem summed it.
            string res = s.FuelHasPercent
                ? "RES " + s.ReserveFuelPercent + "%"
                : "RES " + Mathf.RoundToInt(s.ReserveFuelRaw) + " (raw fuel: this build has no full-tank value)";
            H3udPlugin.Log.LogInfo("fuel sweep: weaponMagType=" + s.WeaponMagType +
                " listedSlots=" + listed + " liveSlots=" + live +
                " withCell=" + withCell + " nearCells=" + _fuelList.Count + held + " => " + res + "  M" + s.ReserveMags);
        }

        private static void LogHeights(Vector3 eye, float feet, bool haveHold,
                                       float holdFloor, Vector3 holdPos, float supplyFloor)
        {
            // Throttled to one line every 30 seconds, and only with debug logging on.
            if (H3udPlugin.Log == null) return;
            if (!H3udPlugin.DebugHeights) return;          // off by default
            if (Time.unscaledTime < _nextHeightLog) return;
            // every 30 s
            _nextHeightLog = Time.unscaledTime + 30f;

            int hits = 0;
            int usedHits = 0;
            try
            {
                // The same cast FloorUnderFeet uses: from 5 cm above the eye, 8 m straight down,
                // ignoring triggers.
                int n = Physics.RaycastNonAlloc(
                    eye + Vector3.up * 0.05f, Vector3.down, _floorHits,
                    8f, ~0, QueryTriggerInteraction.Ignore);
                hits = n;
                for (int i = 0; i < n; i++)
                {
                    // The second number in "hits" counts hits that SkipForFloor rejects.
                    if (_floorHits[i].collider != null &&
                        SkipForFloor(_floorHits[i].collider)) { usedHits++; }
                }
            }
            catch { }

            H3udPlugin.Log.LogInfo(
                "tnh heights: eye=" + eye.y.ToString("0.00") +
                " feet=" + feet.ToString("0.00") +
                " hits=" + hits + "/" + usedHits +
                " off=" + H3udPlugin.S.MarkerOffset.ToString("0.00") +
                " band=" + H3udPlugin.S.MarkerBand.ToString("0.00") +
                (haveHold ? " holdFloor=" + holdFloor.ToString("0.00") +
                    " dHold=" + (holdFloor - feet).ToString("0.00") +
                    " holdPos=" + holdPos.y.ToString("0.00")
                    : " hold=-") +
                (float.IsNaN(supplyFloor) ? " supp=-" :
                    " suppFloor=" + supplyFloor.ToString("0.00") +
                    " dSupp=" + (supplyFloor - feet).ToString("0.00")));
        }

        // The floor under the player's feet: the highest downward hit that is not
        // the player, an item or a hand, else a fixed drop from the eye.
        private static float FloorUnderFeet(Vector3 eye)
        {
            // Casts from 5 cm above the eye straight down for 8 m, ignoring trigger colliders. At
            // most 32 hits fit in the buffer.
            try
            {
                int n = Physics.RaycastNonAlloc(
                    eye + Vector3.up * 0.05f, Vector3.down, _floorHits,
                    8f, ~0, QueryTriggerInteraction.Ignore);
                // The hits come back in no set order, so the highest remaining point is chosen by
                // comparing every one.
                float best = float.MinValue;
                for (int i = 0; i < n; i++)
                {
                    var col = _floorHits[i].collider;
                    if (col == null || SkipForFloor(col)) continue;

                    float y = _floorHits[i].point.y;
                    if (y > best) best = y;
                }
                // Any hit that was not skipped sets best above float.MinValue.
                if (best > float.MinValue) return best;
            }
            catch { }
            // With no usable hit, or on an exception, the floor is assumed 1.55 m below the eye.
            // Example: an eye at 1.75 gives 0.20.
            return eye.y - 1.55f;
        }

        // Children of the player body, physical objects (inventory items
        // included), or hands - none of them is the floor.
        private static bool SkipForFloor(Collider c)
        {
            try
            {
                var body = GM.CurrentPlayerBody;
                // Anything parented under the player body is skipped.
                if (body != null && c.transform.IsChildOf(body.transform)) return true;
                if (c.GetComponentInParent<FVRPhysicalObject>() != null) return true;
                if (c.GetComponentInParent<FVRViveHand>() != null) return true;
            }
            catch { }
            // If the check throws, the collider is treated as floor.
            return false;
        }

        // The height of the spawn transform, else of the fallback, else 0.
        private static float AnchorY(Transform spawn, Transform fallback)
        {
            Transform t = spawn != null ? spawn : fallback;
            if (t == null) return 0f;
            return t.position.y;
        }

        // No rays: the hold's system node spawn point, else the first of its
        // system node spawn points, else the hold itself.
        private static float HoldFloorY(TNH_HoldPoint h)
        {
            // A single spawn point is preferred over the list of spawn points, which is preferred
            // over the hold's own position.
            if (h.SpawnPoint_SystemNode != null) return h.SpawnPoint_SystemNode.position.y;
            if (h.SpawnPoints_SystemNode != null)
            {
                for (int i = 0; i < h.SpawnPoints_SystemNode.Count; i++)
                {
                    if (h.SpawnPoints_SystemNode[i] != null)
                        return h.SpawnPoints_SystemNode[i].position.y;
                }
            }
            return h.transform.position.y;
        }

        // A supply point's player spawn, else its bounds, else the point itself.
        private static float SupplyFloorY(TNH_SupplyPoint sp)
        {
            if (sp.SpawnPoint_PlayerSpawn != null) return sp.SpawnPoint_PlayerSpawn.position.y;
            if (sp.Bounds != null) return sp.Bounds.position.y;
            return sp.transform.position.y;
        }

        // Adds one area marker, bounded by the marker buffer.
        private static void AddMarker(ref HudSnapshot s, float bearing, float distance,
                                      byte kind, float height)
        {
            // Once the array is full, further markers are dropped, which bounds every caller in
            // CollectTnh.
            if (s.Markers == null || s.MarkerCount >= s.Markers.Length) return;
            var mk = new HudMarker();
            mk.Bearing = bearing;
            mk.Distance = distance;
            mk.Kind = kind;
            // IsHold is set only for the hold marker kind.
            mk.IsHold = kind == HudMarkerKind.Hold;
            mk.Height = height;
            s.Markers[s.MarkerCount++] = mk;
        }

        // The score from the game's counters, times the multiplier.
        public static int ScoreFromNums(int[] nums, int mult)
        {
            // A null counter array scores 0.
            if (nums == null) return 0;
            int n = 0;
            // Only as many counters as both arrays hold are read, so a longer or shorter counter
            // array never indexes past either one.
            int count = nums.Length < ScoreWeights.Length ? nums.Length : ScoreWeights.Length;
            for (int i = 0; i < count; i++)
            {
                // Example: counters {1, 5} with multiplier 2 give (1 * 12000 + 5 * 12) * 2 =
                // 24120.
                if (ScoreCounted[i]) n += nums[i] * ScoreWeights[i];
            }
            return n * mult;
        }

        // The score multiplier from the run's options.
        public static int Multiplier()
        {
            // The multiplier starts at 1, and missing options or an exception leave it at whatever
            // has been added so far.
            int mult = 1;
            try
            {
                TNHFlags opt = GM.TNHOptions;
                if (opt == null) return mult;
                // Example: AllTypes targets, Arcade AI and Standard radar give 1 + 3 + 3 + 2 = 9.
                // Any radar mode other than Standard or Omnipresent adds 3.
                if (opt.TargetModeSetting == TNHSetting_TargetMode.AllTypes) mult += 3;
                else if (opt.TargetModeSetting == TNHSetting_TargetMode.Simple) mult += 2;
                if (opt.AIDifficultyModifier == TNHModifier_AIDifficulty.Arcade) mult += 3;
                if (opt.RadarModeModifier == TNHModifier_RadarMode.Standard) mult += 2;
                else if (opt.RadarModeModifier != TNHModifier_RadarMode.Omnipresent) mult += 3;
            }
            catch { }
            return mult;
        }

        // The object's display name from its own wrapper, else its instance
        // name without the clone suffix.
        private static string AmmoTitle(FVRPhysicalObject o)
        {
            // An exception while reading the wrapper falls back to the instance name.
            try
            {
                if (o != null && o.ObjectWrapper != null && !string.IsNullOrEmpty(o.ObjectWrapper.DisplayName))
                    return o.ObjectWrapper.DisplayName;
            }
            catch { }
            string n = o != null ? o.name : "";
            // The seven-character "(Clone)" suffix is cut off, so "Name(Clone)" becomes "Name". A
            // null object gives an empty title.
            if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
            return n;
        }

        private static string WeaponName(FVRFireArm fa)
        {
            try
            {
                if (fa.ObjectWrapper != null && !string.IsNullOrEmpty(fa.ObjectWrapper.DisplayName))
                    return fa.ObjectWrapper.DisplayName;
            }
            catch { }
            // The same suffix rule as AmmoTitle, applied to the gun's own name.
            string n = fa.name;
            if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
            return n;
        }

        // Calibre and round names never change during a run, so they are cached.
        private static readonly Dictionary<int, string> _caliberCache = new Dictionary<int, string>();
        private static readonly Dictionary<long, string> _roundNameCache = new Dictionary<long, string>();

        private static string CaliberName(FireArmRoundType type)
        {
            string cached;
            int key = (int)type;
            // Each calibre is looked up once. After that, the cached string is returned.
            if (_caliberCache.TryGetValue(key, out cached)) return cached;
            string real;
            try
            {
                // The game's display name is preferred, and the enum name is used when it is empty
                // or the call throws.
                real = AM.GetRoundDisplayName(type);
                if (string.IsNullOrEmpty(real)) real = type.ToString();
            }
            catch { real = type.ToString(); }
            // The cache stops growing at 512 entries. Names beyond that are built again on each
            // call.
            if (_caliberCache.Count < 512) _caliberCache[key] = real;
            return real;
        }

        // The round a gun actually fires - calibre plus its sub-class.
        private static string RoundName(FireArmRoundType type, FireArmRoundClass cls)
        {
            // Type fills the high 32 bits and class the low 32. Example: type 5 with class 2 gives
            // the key (5 << 32) | 2, which is unique for each pair.
            long key = ((long)(int)type << 32) | (uint)(int)cls;
            string cached;
            if (_roundNameCache.TryGetValue(key, out cached)) return cached;
            string name = BuildRoundName(type, cls);
            // Like the calibre cache, this one stops at 512 entries.
            if (_roundNameCache.Count < 512) _roundNameCache[key] = name;
            return name;
        }

        private static string BuildRoundName(FireArmRoundType type, FireArmRoundClass cls)
        {
            string cal = CaliberName(type);
            // HudMath.RoundClassAbbrev turns the class name into a short suffix, which may be
            // empty.
            string sub = HudMath.RoundClassAbbrev(cls.ToString());
            if (sub.Length == 0)
            {
                // No abbreviation: asking the game gives the sub-class the name
                // it shipped under.
                try
                {
                    // The game's full round name is tried when there is no abbreviation, and the
                    // plain calibre is the fallback.
                    string full = AM.GetFullRoundName(type, cls);
                    if (!string.IsNullOrEmpty(full)) return full;
                }
                catch { }
                return cal;
            }
            // Example shape: the calibre name, one space, then the class abbreviation.
            return cal + " " + sub;
        }

        public static string PhaseName(TNH_Phase p)
        {
            // The sandbox check comes first, so a sandbox phase never reaches the switch below.
            if (GameCompat.IsSandbox(p)) return "SANDBOX";
            switch (p)
            {
                case TNH_Phase.Take: return "TAKE";
                case TNH_Phase.Hold: return "HOLD";
                case TNH_Phase.Completed: return "DONE";
                case TNH_Phase.Dead: return "DEAD";
                // Any phase not named above reads "READY".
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
                // Any hold state not named above reads "HOLD".
                default: return "HOLD";
            }
        }
    }
}
