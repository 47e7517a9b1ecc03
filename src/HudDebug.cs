/*
 * Builds fixed HudSnapshot states and renders single HUD panels from them so panel output can be
 * inspected or checked as text. Each snapshot builder starts from Sample() or from another builder
 * and overwrites only the fields its state needs, and SampleByName maps short string keys onto
 * those builders. The Render* methods size a DotSurface, clear it, wrap it in a HudFrame, pass it
 * by panel name to that part's Draw, and turn the pixels into characters with Ascii. The Lines*
 * methods use the same dispatch but set Vanilla on the frame and return the text lines the panel
 * recorded. AdoptCase, FitsCase and HitBand run HudData and HudChrome logic on fixed inputs and
 * return the result.
 */
using System;
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Sampling and software rendering of HUD panels.
    ///
    /// Headless: each panel is drawn into a DotSurface from a canned HudSnapshot, with no
    /// game needed, and returned as ASCII art or as the text lines it drew.
    /// </summary>
    internal static class HudDebug
    {
        /// <summary>
        /// Canned snapshot used when the game is unreachable: a mid-hold state with an
        /// AKM as the weapon.
        /// </summary>
        public static HudSnapshot Sample()
        {
            // Every other sample builder starts from this one, so a value changed here also
            // changes every state that does not overwrite that field.
            var s = new HudSnapshot();
            s.BodyOk = true;
            s.Health = 84f;
            s.MaxHealth = 100f;
            s.WeaponOk = true;
            s.WeaponName = "AKM";
            s.RoundName = "7.62X39MM";
            s.HasMag = true;
            s.MagRounds = 12;
            s.MagCapacity = 30;
            s.ChamberLive = 1;        // one in the pipe, separate from the magazine
            s.ReserveRounds = 87;
            s.ReserveMags = 3;
            s.Heading = 55.4f;
            s.TnhOk = true;
            s.Score = 12345;
            s.Mult = 4;
            s.Level = 3;
            s.MaxLevels = 7;
            s.Tokens = 2;
            s.PhaseName = "HOLD";
            s.HoldStateName = "HACK";
            s.HoldTimer = 42f;
            s.HoldNumber = 2;
            s.HoldTotal = 3;
            s.HoldDistance = 38f;
            s.HoldBearing = 45f;
            s.HoldOk = true;
            // The array has four slots but MarkerCount is 3, so the last slot keeps a default
            // HudMarker and only the first three are filled in.
            s.Markers = new HudMarker[4];
            s.Markers[0] = NewMarker(45f, 38f, true);   // the hold itself
            s.Markers[1] = NewMarker(80f, 62f, false);
            s.Markers[2] = NewMarker(12f, 90f, false);
            s.MarkerCount = 3;
            return s;
        }

        /// <summary>
        /// Kind follows isHold: a true flag gives HudMarkerKind.Hold and false gives Supply. Height
        /// is not set, so each marker keeps the default for that field.
        /// </summary>
        static HudMarker NewMarker(float bearing, float distance, bool isHold)
        {
            var m = new HudMarker();
            m.Bearing = bearing;
            m.Distance = distance;
            m.IsHold = isHold;
            m.Kind = isHold ? HudMarkerKind.Hold : HudMarkerKind.Supply;
            return m;
        }

        /// <summary>Renders one panel from the built-in sample at an explicit size.</summary>
        public static string RenderSize(string part, int w, int h)
        {
            // SizeOf is not consulted, so any width and height can be tried against a panel. A
            // part name with no case below returns just the cleared background.
            var surf = new DotSurface(w, h);
            // This opaque near-black fill adds up to 8+8+12 = 28, which is under Ascii's 40
            // threshold, so untouched pixels print as '.' and drawn pixels stand out.
            surf.Clear(new Color32(8, 8, 12, 255));
            var f = new HudFrame();
            f.Canvas = surf;
            var s = Sample();
            // Part names are matched by C#'s ordinal, case-sensitive string switch, so "compass"
            // matches none of these cases.
            switch (part)
            {
                case "Compass": CompassPart.Draw(f, s, 120f, true); break;
                case "Status":  StatusPart.Draw(f, s);  break;
                case "Score":   ScorePart.Draw(f, s);   break;
                case "Ammo":    AmmoPart.Draw(f, s, true); break;
                case "Health":  HealthPart.Draw(f, s, true, 0f); break;
            }
            return Ascii(surf);
        }

        /// <summary>
        /// The compass's marker band rows (ASCII art -- see HudDebug.Ascii) for a hold
        /// marker straight ahead at 12 metres with the given Height offset (metres,
        /// + above view line), joined by '|'.
        /// </summary>
        public static string RenderMarkerBand(float heightMetres)
        {
            // The compass canvas constants are used directly so the band rows read below match the
            // compass's normal layout.
            const int w = CompassPart.CanvasW, h = CompassPart.CanvasH;
            var surf = new DotSurface(w, h);
            // Alpha 0 falls under Ascii's cutoff of 8, so every pixel the compass leaves alone
            // prints as a space and only what was drawn shows up.
            surf.Clear(new Color32(0, 0, 0, 0));
            var s = Sample();
            s.TnhOk = true;
            // The three sample markers are replaced by one, so nothing else is drawn into the
            // band.
            s.Markers = new HudMarker[1];
            s.MarkerCount = 1;
            // Setting the bearing equal to the sample heading of 55.4 puts the marker straight
            // ahead. Kind is not set here, so it stays at its default while IsHold is true.
            s.Markers[0].Bearing = s.Heading;
            s.Markers[0].Distance = 12f;
            s.Markers[0].IsHold = true;
            s.Markers[0].Height = heightMetres;
            var f = new HudFrame();
            f.Canvas = surf;
            // The extra 1.2f argument is the only difference from the other compass Draw calls in
            // this class.
            CompassPart.Draw(f, s, 120f, true, 1.2f);
            // Ascii ends every row with '\n', so the split array has H+1 entries with an empty one
            // at the end. Reading lines[9]-[11] requires the compass canvas to be at least 12 rows
            // tall and 2 columns wide, or Substring and indexing will throw.
            string[] lines = Ascii(surf).Split('\n');
            // rows 9-11 are the marker band; the outer column on each side is dropped.
            return lines[9].Substring(1, lines[9].Length - 2) + "|"
                 + lines[10].Substring(1, lines[10].Length - 2) + "|"
                 + lines[11].Substring(1, lines[11].Length - 2);
        }

        /// <summary>Renders one panel at its default size from a named sample (see SampleByName).</summary>
        public static string RenderPanel(string part, string sample)
        {
            int w, h;
            // Unknown panel names return a message string rather than art, so callers get text
            // either way and no exception.
            if (!SizeOf(part, out w, out h)) return "unknown panel: " + part;
            var surf = new DotSurface(w, h);
            surf.Clear(new Color32(8, 8, 12, 255));
            var f = new HudFrame();
            f.Canvas = surf;
            // Unknown sample names fall back to the stock AKM sample inside SampleByName, so a
            // misspelt key still renders without any error.
            var s = SampleByName(sample);
            switch (part)
            {
                case "Compass": CompassPart.Draw(f, s, 120f, true); break;
                case "Status":  StatusPart.Draw(f, s);  break;
                case "Score":   ScorePart.Draw(f, s);   break;
                case "Ammo":    AmmoPart.Draw(f, s, true); break;
                case "Health":  HealthPart.Draw(f, s, true, 0f); break;
                case "Reload":  ReloadPart.Draw(f, s); break;
            }
            return Ascii(surf);
        }

        /// <summary>Default geometry + the built-in sample -- the common case.</summary>
        public static string Render(string part)
            { return Render(part, Sample(), 120f, true, true, true); }

        /// <summary>Renders one panel at its default size against a supplied snapshot + geometry.</summary>
        public static string Render(string part, HudSnapshot s, float fov, bool markers, bool reserve, bool healthBar)
        {
            // Unlike the sample-based renderers, the geometry flags and snapshot come from the
            // caller. fov, markers, reserve and healthBar reach only the compass, ammo and health
            // panels respectively.
            int w, h;
            if (!SizeOf(part, out w, out h)) return "unknown panel: " + part;
            var surf = new DotSurface(w, h);
            surf.Clear(new Color32(8, 8, 12, 255));
            var f = new HudFrame();
            f.Canvas = surf;
            switch (part)
            {
                case "Compass": CompassPart.Draw(f, s, fov, markers); break;
                case "Status":  StatusPart.Draw(f, s);  break;
                case "Score":   ScorePart.Draw(f, s);   break;
                case "Ammo":    AmmoPart.Draw(f, s, reserve); break;
                case "Health":  HealthPart.Draw(f, s, healthBar, 0f); break;
            }
            return Ascii(surf);
        }

        /// <summary>
        /// Sample builders for particular weapon and ammo states. Each Lines* method
        /// returns the text lines a panel draws for its state.
        /// </summary>
        public static HudSnapshot SampleChamber()
        {
            // Magazine and clip fields are zeroed explicitly because Sample() sets HasMag with
            // 12/30 rounds, and those values would otherwise carry over into the revolver state.
            var s = Sample();
            s.WeaponName = "S&W 686";                 // a revolver: no magazine at all
            s.RoundName = ".357 MAGNUM SP";
            s.HasMag = false;
            s.MagRounds = 0;
            s.MagCapacity = 0;
            s.HasClip = false;
            s.ClipRounds = 0;
            s.ClipCapacity = 0;
            // Four live rounds out of a six-chamber cylinder. ReserveMags is 0 because the reserve
            // is counted only in loose rounds.
            s.ChamberLive = 4;
            s.ChamberCount = 6;
            s.ReserveRounds = 18;
            s.ReserveMags = 0;
            return s;
        }

        /// <summary>
        /// Draws only the Ammo or Health panel for the revolver sample. Any other known panel name
        /// returns whatever the frame recorded without a draw, and an unknown name returns an empty
        /// array.
        /// </summary>
        public static string[] LinesChamber(string part)
        {
            int w, h;
            if (!SizeOf(part, out w, out h)) return new string[0];
            // The canvas is not cleared because only the recorded text lines are returned, never
            // the pixels.
            var fr = new HudFrame { Vanilla = true, Canvas = new DotSurface(w, h) };
            switch (part)
            {
                case "Ammo":   AmmoPart.Draw(fr, SampleChamber(), true); break;
                case "Health": HealthPart.Draw(fr, SampleChamber(), true, 0f); break;
            }
            return fr.Lines.ToArray();
        }

        /// <summary>Revolver with no live round in any chamber.</summary>
        public static HudSnapshot SampleDry()
        {
            // Builds on the revolver state, so cylinder size 6, reserve 18 and the missing
            // magazine all carry over, and only the live count drops to zero.
            var s = SampleChamber();
            s.ChamberLive = 0;
            s.RoundName = ".357 MAGNUM SP";
            return s;
        }

        public static string[] LinesDry(string part)
        {
            int w, h;
            if (!SizeOf(part, out w, out h)) return new string[0];
            var fr = new HudFrame { Vanilla = true, Canvas = new DotSurface(w, h) };
            switch (part)
            {
                case "Ammo":    AmmoPart.Draw(fr, SampleDry(), true); break;
                case "Score":   ScorePart.Draw(fr, SampleDry());      break;
                case "Status":  StatusPart.Draw(fr, SampleDry());     break;
                case "Compass": CompassPart.Draw(fr, SampleDry(), 120f, true); break;
                case "Health":  HealthPart.Draw(fr, SampleDry(), true, 0f);    break;
            }
            return fr.Lines.ToArray();
        }

        /// <summary>
        /// Belt-fed weapon held directly: no magazine, empty chamber, belt installed.
        /// </summary>
        public static HudSnapshot SampleBelt()
        {
            // Zeroes the magazine, clip and chamber that Sample() or a fresh snapshot would
            // otherwise supply, so the belt is the only loaded feed. ReserveMags stays at the base
            // sample's 3.
            var s = Sample();
            s.WeaponName = "M249";
            s.RoundName = "5.56X45MM FMJ";
            s.HasMag = false;
            s.MagRounds = 0;
            s.MagCapacity = 0;
            s.HasClip = false;
            s.ClipRounds = 0;
            s.ClipCapacity = 0;
            s.ChamberLive = 0;
            s.ChamberCount = 0;
            // 100 rounds are on the belt and another 200 are held in reserve.
            s.HasBelt = true;
            s.BeltRounds = 100;
            s.ReserveRounds = 200;
            return s;
        }

        public static string[] LinesBelt(string part)
        {
            int w, h;
            if (!SizeOf(part, out w, out h)) return new string[0];
            var fr = new HudFrame { Vanilla = true, Canvas = new DotSurface(w, h) };
            switch (part)
            {
                case "Ammo":    AmmoPart.Draw(fr, SampleBelt(), true); break;
                case "Status":  StatusPart.Draw(fr, SampleBelt());     break;
                case "Score":   ScorePart.Draw(fr, SampleBelt());      break;
                case "Compass": CompassPart.Draw(fr, SampleBelt(), 120f, true); break;
                case "Health":  HealthPart.Draw(fr, SampleBelt(), true, 0f);    break;
            }
            return fr.Lines.ToArray();
        }

        /// <summary>Belt fed from a 50-round box that is itself the magazine.</summary>
        public static HudSnapshot SampleBeltBox()
        {
            // Starts from the bare belt, so BeltRounds and the 200-round reserve are already set.
            // The box adds a 50/50 magazine on top of them.
            var s = SampleBelt();
            s.HasMag = true;                // the box is a real magazine
            s.MagRounds = 50;
            s.MagCapacity = 50;
            s.BeltRounds = 100;
            s.BeltInBox = true;
            return s;
        }

        public static string[] LinesBeltBox(string part)
        {
            int w, h;
            if (!SizeOf(part, out w, out h)) return new string[0];
            var fr = new HudFrame { Vanilla = true, Canvas = new DotSurface(w, h) };
            switch (part)
            {
                case "Ammo":    AmmoPart.Draw(fr, SampleBeltBox(), true); break;
                case "Status":  StatusPart.Draw(fr, SampleBeltBox());     break;
                case "Score":   ScorePart.Draw(fr, SampleBeltBox());      break;
                case "Compass": CompassPart.Draw(fr, SampleBeltBox(), 120f, true); break;
                case "Health":  HealthPart.Draw(fr, SampleBeltBox(), true, 0f);    break;
            }
            return fr.Lines.ToArray();
        }

        /// <summary>A magazine held loose (no gun held): the held-item readout.</summary>
        public static HudSnapshot SampleHeldMag()
        {
            // WeaponName is blanked along with WeaponOk, so no gun name is left over from the AKM
            // base. The held magazine reuses the base 12/30 count.
            var s = Sample();
            s.WeaponOk = false;
            s.WeaponName = string.Empty;
            s.HeldAmmoOk = true;
            s.HeldAmmoName = "MAGAZINE";
            s.HeldAmmoRound = "7.62X39MM FMJ";
            s.HeldAmmoRounds = 12;
            s.HeldAmmoCapacity = 30;
            // The magazine is marked as fitting, even though no weapon is held in this state.
            s.HeldFits = 1;
            return s;
        }

        public static string[] LinesHeldMag(string part)
        {
            int w, h;
            if (!SizeOf(part, out w, out h)) return new string[0];
            var fr = new HudFrame { Vanilla = true, Canvas = new DotSurface(w, h) };
            switch (part)
            {
                case "Ammo":    AmmoPart.Draw(fr, SampleHeldMag(), true); break;
                case "Status":  StatusPart.Draw(fr, SampleHeldMag());     break;
                case "Score":   ScorePart.Draw(fr, SampleHeldMag());      break;
                case "Compass": CompassPart.Draw(fr, SampleHeldMag(), 120f, true); break;
                case "Health":  HealthPart.Draw(fr, SampleHeldMag(), true, 0f);    break;
            }
            return fr.Lines.ToArray();
        }

        /// <summary>
        /// Box-fed belt with the box, belt and chamber all empty.
        /// </summary>
        public static HudSnapshot SampleEmptyBox()
        {
            // Capacity is zeroed as well as rounds, so a 0/0 box is reported rather than 0/50.
            // ChamberCount goes from the belt sample's 0 to 1, which gives a single empty chamber.
            var s = SampleBeltBox();
            s.MagRounds = 0;
            s.MagCapacity = 0;
            s.BeltRounds = 0;
            s.ChamberCount = 1;
            s.ChamberLive = 0;
            return s;
        }

        /// <summary>
        /// A short raw belt with no box and an empty chamber.
        /// </summary>
        public static HudSnapshot SampleBeltOnly()
        {
            // BeltInBox and the magazine are reset explicitly, so this state does not depend on
            // whether SampleBelt sets them.
            var s = SampleBelt();
            s.BeltInBox = false;
            s.HasMag = false;
            s.MagRounds = 0;
            s.MagCapacity = 0;
            s.ChamberCount = 1;
            s.ChamberLive = 0;
            // Only 4 rounds are left on the belt, against 100 in SampleBelt.
            s.BeltRounds = 4;
            return s;
        }

        /// <summary>A bare handful of loose rounds: no capacity to report.</summary>
        public static HudSnapshot SamplePalmed()
        {
            // WeaponOk is cleared but WeaponName still reads "AKM" from the base. The held rounds
            // have round and count data but a capacity of 0.
            var s = Sample();
            s.WeaponOk = false;
            s.HeldAmmoOk = true;
            s.HeldAmmoName = "ROUNDS";
            s.HeldAmmoRound = "7.62X39MM FMJ";
            s.HeldAmmoRounds = 6;
            s.HeldAmmoCapacity = 0;
            return s;
        }

        /// <summary>Weapon held together with a fitting magazine in hand that takes the lead.</summary>
        public static HudSnapshot SampleAmmoBeatsGun()
        {
            // The gun keeps its 12/30 magazine, and the matching held 12/30 magazine carries the
            // same round name so the two readouts can be compared directly.
            var s = Sample();
            s.RoundName = "7.62X39MM FMJ";
            s.HeldAmmoOk = true;
            // AmmoWins is set directly here. AdoptCase shows how HudData.AdoptHeld produces this
            // same flag from type matching.
            s.AmmoWins = true;
            s.HeldAmmoName = "MAGAZINE";
            s.HeldAmmoRound = "7.62X39MM FMJ";
            s.HeldAmmoRounds = 12;
            s.HeldAmmoCapacity = 30;
            s.HeldFits = 1;
            return s;
        }

        public static HudSnapshot SampleLowAmmo()
            { var s = Sample(); s.MagRounds = 3; s.ReserveRounds = 87; return s; }
        public static HudSnapshot SampleEmptyAmmo()
            { var s = Sample(); s.MagRounds = 0; s.ChamberLive = 0; s.ReserveRounds = 60; return s; }
        /// <summary>Empty magazine, empty chamber and nothing in reserve.</summary>
        public static HudSnapshot SampleNoAmmo()
            { var s = Sample(); s.MagRounds = 0; s.ChamberLive = 0; s.ReserveRounds = 0; s.ReserveMags = 0; return s; }
        /// <summary>Magazine in hand that does NOT fit the held weapon.</summary>
        public static HudSnapshot SampleAmmoWrongGun()
        {
            // Inherits AmmoWins and the 12/30 held magazine, so only fit and round name separate
            // this state from SampleAmmoBeatsGun.
            var s = SampleAmmoBeatsGun();
            s.HeldFits = -1;
            s.HeldAmmoRound = ".45 ACP FMJ";
            return s;
        }
        /// <summary>Empty mag well and chamber while a full, fitting magazine is in
        /// hand.</summary>
        public static HudSnapshot SampleEmptyWithAmmoInHand()
        {
            var s = SampleEmptyAmmo();          // gun empty: 0 mag, dry chamber, 60 reserve
            s.HeldAmmoOk = true;
            s.AmmoWins = true;                  // ammo in hand is the lead
            s.HeldAmmoName = "MAGAZINE";
            s.HeldAmmoRound = "7.62X39MM FMJ";
            s.HeldAmmoRounds = 30;
            s.HeldAmmoCapacity = 30;
            s.HeldFits = 1;
            return s;
        }

        /// <summary>Single-shot weapon, with or without a round chambered.</summary>
        public static HudSnapshot SampleSingleShot(bool loaded)
        {
            // Keeps the base RoundName "7.62X39MM" and the rest of the AKM snapshot. Only the feed
            // is replaced, with one chamber and no magazine or clip.
            var s = Sample();
            s.WeaponName = "M79";
            s.HasMag = false;
            s.MagRounds = 0;
            s.MagCapacity = 0;
            s.HasClip = false;
            s.ClipRounds = 0;
            s.ClipCapacity = 0;
            s.ChamberCount = 1;
            // loaded true gives 1 live round out of 1, and false gives 0 out of 1. The 20-round
            // reserve is the same either way.
            s.ChamberLive = loaded ? 1 : 0;
            s.ReserveRounds = 20;
            return s;
        }

        /// <summary>True when a fitting magazine in hand is adopted as the lead ammo.</summary>
        public static bool AdoptCase()
        {
            // Sample() never sets HeldAmmoOk, AmmoWins, HeldKind or HeldFits, so the check at the
            // end can pass only if AdoptHeld writes them back through the ref parameter.
            var s = Sample();
            s.WeaponOk = true;
            s.WeaponRoundType = FistVR.FireArmRoundType.a22_LR;
            s.WeaponMagType = FistVR.FireArmMagazineType.g22LR;
            // The held item is described in a separate snapshot. Its magazine and round types
            // match the gun's g22LR and a22_LR exactly, and HeldFits is left unset so AdoptHeld
            // must work out the fit itself.
            var held = new HudSnapshot();
            held.HeldAmmoName = "MAGAZINE";
            held.HeldAmmoRounds = 30;
            held.HeldAmmoCapacity = 30;
            held.HeldKind = 1;
            held.HeldMagType = FistVR.FireArmMagazineType.g22LR;
            held.HeldRoundType = FistVR.FireArmRoundType.a22_LR;
            HudData.AdoptHeld(ref s, held);
            // All four conditions must hold, so a fit computed as anything other than 1, or a kind
            // that was not copied over, makes this false.
            return s.HeldAmmoOk && s.AmmoWins && s.HeldKind == 1 && s.HeldFits == 1;
        }

        /// <summary>
        /// Firearm without an ammo model: no magazine, clip or chamber count.
        /// </summary>
        public static HudSnapshot SampleNoAmmoModel()
        {
            // The chamber count is zeroed along with the magazine and clip, so NoAmmoModel is the
            // only feed information left in the snapshot.
            var s = Sample();
            s.WeaponName = "FLINTLOCK PISTOL";
            s.RoundName = ".22 LONGRIFLE";
            s.NoAmmoModel = true;
            s.HasMag = false;
            s.MagRounds = 0;
            s.MagCapacity = 0;
            s.HasClip = false;
            s.ClipRounds = 0;
            s.ClipCapacity = 0;
            s.ChamberCount = 0;
            s.ChamberLive = 0;
            return s;
        }

        // ---- Fuel models ----------------------------------------------------------------
        //
        // A flamethrower stores fuel as a percentage of its tank, not rounds.

        public static HudSnapshot SampleFuel(int percent)
        {
            // SampleByName calls this with 87, 12 and 0 for the "fuel", "fuellow" and "fueleempty"
            // keys.
            var s = Sample();
            // The weapon name depends on the sign of percent. For example, 87 gives "SBLP" and 0
            // gives "FLAMETHROWER".
            s.WeaponName = percent > 0 ? "SBLP" : "FLAMETHROWER";
            s.RoundName = "12 GAUGE";
            s.IsFuel = true;
            s.FuelHasPercent = true;
            s.FuelPercent = percent;
            // The magazine is reported as present with 0 of 100 rounds, and the fuel level itself
            // is held in FuelPercent.
            s.HasMag = true;
            s.MagRounds = 0;
            s.MagCapacity = 100;
            s.ReserveRounds = 0;
            s.ReserveFuelPercent = 0;
            return s;
        }
        /// <summary>
        /// A fuel weapon on a build with a full-tank value (percent > 0) or, without
        /// one, with only the raw amount left known.
        /// </summary>
        public static HudSnapshot SampleFuelRaw(int percent, float raw)
        {
            var s = SampleFuel(percent);
            // Any percent of 0 or below clears FuelHasPercent, so only FuelAmount is left as a
            // reading.
            s.FuelHasPercent = percent > 0;
            // Unity's Mathf.RoundToInt rounds a half to the nearest even integer, so 12.5 becomes
            // 12 and 13.5 becomes 14.
            s.FuelAmount = Mathf.RoundToInt(raw);
            return s;
        }
        public static HudSnapshot SampleHeldItem(string itemName, string kind, string feature,
                                                 string extra)
        {
            // Only the held-item fields are filled in and the magazine data stays from the AKM
            // base. WeaponOk is cleared, so the item is the only thing shown as held.
            var s = Sample();
            s.WeaponOk = false;
            s.HeldItemOk = true;
            s.HeldItemName = itemName;
            s.HeldItemKind = kind;
            s.HeldItemFeature = feature;
            s.HeldItemExtra = extra;
            return s;
        }
        public static HudSnapshot SampleEmptyHands()
        {
            // All three held flags are cleared so the snapshot shows nothing in hand, while the
            // weapon fields keep their AKM values.
            var s = Sample();
            s.WeaponOk = false;
            s.HeldItemOk = false;
            s.HeldAmmoOk = false;
            return s;
        }

        /// <summary>
        /// Named snapshot: any unknown name is the stock Sample() (AKM, 12/30), the
        /// rest are the state samples above.
        /// </summary>
        public static HudSnapshot SampleByName(string name)
        {
            // Keys are matched case-sensitively, so "Belt" falls through to the default stock
            // sample rather than SampleBelt.
            switch (name)
            {
                case "chamber":   return SampleChamber();
                case "dry":       return SampleDry();
                case "belt":      return SampleBelt();
                case "beltbox":   return SampleBeltBox();
                case "emptybox":  return SampleEmptyBox();
                case "beltonly":  return SampleBeltOnly();
                case "heldmag":   return SampleHeldMag();
                case "palmed":    return SamplePalmed();
                case "ammowins":  return SampleAmmoBeatsGun();
                case "ammowrong": return SampleAmmoWrongGun();
                case "low":       return SampleLowAmmo();
                case "empty":     return SampleEmptyAmmo();
                case "noammo":    return SampleNoAmmo();
                case "emptyhand": return SampleEmptyWithAmmoInHand();
                case "single":    return SampleSingleShot(true);
                case "singleempty": return SampleSingleShot(false);
                case "noammomodel": return SampleNoAmmoModel();
                case "fuel":      return SampleFuel(87);
                case "fuellow":   return SampleFuel(12);
                case "fueleempty": return SampleFuel(0);
                case "emptyhands":     return SampleEmptyHands();
                // The held-item name, kind, feature and extra are never set, so this key shows how
                // a held item with only its flag on is handled.
                case "hollowitem":     var ho = Sample(); ho.WeaponOk = false; ho.HeldItemOk = true; return ho; // held item with no details
                case "melee":          return SampleHeldItem("MACHETE", "MELEE WEAPON", "TACTICAL", "ONE HANDED");
                case "attach":         return SampleHeldItem("ACOG 4X", "ATTACHMENT", "MAGNIFICATION", "PICATINNY");
                case "thrown":         return SampleHeldItem("M67 GRENADE", "THROWN", "PINNED", "EXPLOSIVE");
                case "itemgun":        { var ig = Sample(); ig.WeaponOk = true; ig.HeldItemOk = false; return ig; }
                // Starts from an empty tank and adds a 150% fuel reserve spread across 2 spare
                // containers.
                case "fuelspare":      { var fs = SampleFuel(0); fs.ReserveFuelPercent = 150; fs.ReserveMags = 2; return fs; }
                // Any unrecognised key, including null, lands here and gets the stock sample.
                default:          return Sample();
            }
        }

        /// <summary>Text lines one panel draws for a named sample.</summary>
        public static string[] LinesOf(string part, string sample)
        {
            // SizeOf accepts six names, Reload included, and this dispatch handles all six, so any
            // known panel can be paired with any named sample.
            int w, h;
            if (!SizeOf(part, out w, out h)) return new string[0];
            var fr = new HudFrame { Vanilla = true, Canvas = new DotSurface(w, h) };
            var s = SampleByName(sample);
            switch (part)
            {
                case "Ammo":    AmmoPart.Draw(fr, s, true); break;
                case "Status":  StatusPart.Draw(fr, s);     break;
                case "Score":   ScorePart.Draw(fr, s);      break;
                case "Compass": CompassPart.Draw(fr, s, 120f, true); break;
                case "Health":  HealthPart.Draw(fr, s, true, 0f);    break;
                case "Reload":  ReloadPart.Draw(fr, s);     break;
            }
            return fr.Lines.ToArray();
        }

        /// <summary>Renders one panel from the built-in sample with the edit-mode overlay on top.</summary>
        public static string RenderEdit(string part)
        {
            // The panel is drawn first and EditOverlay runs after it, so the overlay pixels cover
            // the panel wherever the two overlap.
            int w, h;
            if (!SizeOf(part, out w, out h)) return "unknown panel: " + part;
            var surf = new DotSurface(w, h);
            // The opaque black background sums to 0 and prints as '.' in Ascii, while the
            // overlay's own pixels show in the brighter characters.
            surf.Clear(new Color32(0, 0, 0, 255));
            var f = new HudFrame();
            f.Canvas = surf;
            var s = Sample();
            switch (part)
            {
                case "Compass": CompassPart.Draw(f, s, 120f, true); break;
                case "Status":  StatusPart.Draw(f, s);  break;
                case "Score":   ScorePart.Draw(f, s);   break;
                case "Ammo":    AmmoPart.Draw(f, s, true); break;
                case "Health":  HealthPart.Draw(f, s, true, 0f); break;
            }
            // The label string is passed through as fixed text along with the canvas size.
            HudChrome.EditOverlay(surf, w, h, "X 0.175  Y -0.135");
            return Ascii(surf);
        }

        /// <summary>Exposes chrome hit semantics to headless checks.</summary>
        public static int HitBand(int w, int h, int px, int py)
            { return HudChrome.HitBand(w, h, px, py); }

        /// <summary>Text lines one panel draws for the built-in sample.</summary>
        public static string[] Lines(string part)
        {
            // An unknown panel name returns an empty array here, where the Render methods would
            // return a message.
            int w, h;
            if (!SizeOf(part, out w, out h)) return new string[0];
            var f = new HudFrame();
            f.Vanilla = true;
            f.Canvas = new DotSurface(w, h);
            var s = Sample();
            switch (part)
            {
                case "Compass": CompassPart.Draw(f, s, 120f, true); break;
                case "Status":  StatusPart.Draw(f, s);  break;
                case "Score":   ScorePart.Draw(f, s);   break;
                case "Ammo":    AmmoPart.Draw(f, s, true); break;
                case "Health":  HealthPart.Draw(f, s, true, 0f); break;
                case "Reload":  ReloadPart.Draw(f, s); break;
            }
            return f.Lines.ToArray();
        }

        /// <summary>
        /// heldKind is passed straight through. match switches the held round, magazine and clip
        /// types between all matching the gun's three types and all differing from them, so mixed
        /// cases cannot be built here.
        /// </summary>
        public static int FitsCase(int heldKind, bool match)
        {
            var s = Sample();
            s.WeaponOk = true;
            s.WeaponRoundType = FistVR.FireArmRoundType.a22_LR;
            s.WeaponMagType = FistVR.FireArmMagazineType.g22LR;
            s.WeaponClipType = FistVR.FireArmClipType.AR;
            var held = new HudSnapshot();
            held.HeldKind = heldKind;
            held.HeldRoundType = match ? FistVR.FireArmRoundType.a22_LR : FistVR.FireArmRoundType.a357;
            held.HeldMagType = match ? FistVR.FireArmMagazineType.g22LR : FistVR.FireArmMagazineType.AK;
            held.HeldClipType = match ? FistVR.FireArmClipType.AR : FistVR.FireArmClipType.AP;
            // Returns LoadCheck's int unchanged, and callers compare it against the value they
            // expect for the kind and match they passed in.
            return HudData.LoadCheck(s, held);
        }

        /// <summary>
        /// Lists the same six names SizeOf accepts, so iterating these never hits the "unknown
        /// panel" path.
        /// </summary>
        public static string[] PanelNames()
            { return new[] { "Compass", "Status", "Score", "Ammo", "Health", "Reload" }; }

        static bool SizeOf(string part, out int w, out int h)
        {
            // Out parameters must be assigned on every path, so both are zeroed before the switch.
            // An unknown name returns false with w and h still 0.
            w = 0; h = 0;
            switch (part)
            {
                case "Compass": w = CompassPart.CanvasW; h = CompassPart.CanvasH; return true;
                case "Status":  w = StatusPart.CanvasW; h = StatusPart.CanvasH; return true;
                case "Score":   w = ScorePart.CanvasW; h = ScorePart.CanvasH; return true;
                case "Ammo":    w = AmmoPart.CanvasW; h = AmmoPart.CanvasH; return true;
                case "Health":  w = HealthPart.CanvasW; h = HealthPart.CanvasH; return true;
                case "Reload":  w = ReloadPart.CanvasW; h = ReloadPart.CanvasH; return true;
            }
            return false;
        }

        /// <summary>
        /// ASCII rendering of a surface for eyeballing: ' ' transparent, then '.', ':',
        /// '+', '#' from faint to bright.
        /// </summary>
        public static string Ascii(DotSurface s)
        {
            // Characters are appended row by row, one per pixel and one '\n' per row, so the
            // output is H lines of exactly W characters each.
            var sb = new System.Text.StringBuilder();
            for (int y = 0; y < s.H; y++)
            {
                for (int x = 0; x < s.W; x++)
                {
                    Color32 c = s.Px[s.Index(x, y)];
                    // Alpha is used only for this cutoff. A colour like Frame with alpha 90 is
                    // still classed by brightness alone.
                    if (c.a < 8) { sb.Append(' '); continue; }
                    // The sum of three channels runs from 0 to 765. The default Primary
                    // (255,176,40) sums to 471 and prints '#', Dim (209,144,33) sums to 386 and
                    // prints '+', and Dark (56,38,9) sums to 103 and prints ':'.
                    int lum = c.r + c.g + c.b;
                    sb.Append(lum > 400 ? '#' : lum > 150 ? '+' : lum > 40 ? ':' : '.');
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
