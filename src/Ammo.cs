/*
 * Turns one snapshot of the player's weapon state into an ammo card that refreshes every 0.1 s.
 * AmmoState.Loaded picks a single loaded-ammo reading by priority: fuel, belt-in-box, belt only,
 * magazine, clip, then chamber. AmmoState.Urgency reuses that reading to grade the reload need
 * from 0 to 3. AmmoPart.Draw shows the first case that applies: a held ammo container, another
 * held item, "no weapon", or the weapon card with its round, loaded line, fill bar and spare line.
 * BarColor colours both fill bars the same way.
 */
using FistVR;
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Ammo widget: the held weapon's name, round type, loaded count with
    /// a fill bar, and spare ammo; or the details of a held magazine,
    /// clip or other item.
    /// </summary>
    // ---------- AMMO CARD ----------

    internal static class AmmoState
    {
        // The loaded-ammo label for the held weapon, with the count and the
        // capacity it is measured against (max <= 0: no denominator).
        public static void Loaded(HudSnapshot s, out string text, out int count, out int max)
        {
            // The belt-only branch and a magazine with no capacity never set max, so they keep -1;
            // callers draw no bar for any max <= 0, and Urgency grades none of them.
            max = -1; // <0 = no denominator, just a count
            if (s.IsFuel)
            {
                // A percent reading gets a 0–100 bar. A raw amount gets max 0, so it draws no bar.
                if (s.FuelHasPercent) { text = "FUEL " + s.FuelPercent + "%"; count = s.FuelPercent; max = 100; }
                else { text = "FUEL " + s.FuelAmount; count = s.FuelAmount; max = 0; }
                return;
            }
            if (s.BeltInBox)
            {
                // For example, 5 rounds in the mag and 95 on the belt read as 100. Only when both
                // are empty does the label fall back to the chamber.
                count = s.MagRounds + s.BeltRounds; // in-gun mag included
                // The chamber denominator is at least 1, so an empty chamber-less state reads "CHM
                // 0/0" against max 1 rather than dividing by zero.
                if (count <= 0) { text = "CHM " + s.ChamberLive + "/" + s.ChamberCount; count = s.ChamberLive; max = Mathf.Max(s.ChamberCount, 1); }
                else if (s.MagCapacity > 0) { max = s.MagCapacity; text = "MAG " + count + "/" + max; }
                else { text = "MAG " + count; }
                return;
            }
            // The belt is reported only while the gun's own magazine is empty; with rounds in the
            // mag, the magazine branch below wins.
            if (s.HasBelt && s.BeltRounds > 0 && s.MagRounds <= 0)
            {
                text = "BELT " + s.BeltRounds; count = s.BeltRounds;
                return;
            }
            if (s.HasMag && !s.IsFuel)
            {
                text = "MAG " + s.MagRounds + "/" + s.MagCapacity;
                // Capacity passes through unchecked. A zero capacity therefore draws no bar, and
                // Urgency reports 0 even at 0 rounds.
                count = s.MagRounds; max = s.MagCapacity;
                return;
            }
            if (s.HasClip)
            {
                text = "CLIP " + s.ClipRounds + (s.ClipCapacity > 0 ? "/" + s.ClipCapacity : "");
                // With an unknown capacity the count is its own maximum. For example, 3 rounds
                // read "CLIP 3" with a full 3/3 bar.
                count = s.ClipRounds; max = s.ClipCapacity > 0 ? s.ClipCapacity : Mathf.Max(s.ClipRounds, 1);
                return;
            }
            text = "CHM " + s.ChamberLive + "/" + s.ChamberCount;
            count = s.ChamberLive; max = Mathf.Max(s.ChamberCount, 1);
        }

        /// <summary>
        /// Reload urgency of the held weapon's ammo state:
        /// 3 = empty AND no spare (NO AMMO), 2 = empty (RELOAD, blinking),
        /// 1 = low, 0 = fine.
        /// </summary>
        public static int Urgency(HudSnapshot s)
        {
            // Urgency is 0 without a weapon or without an ammo model, so the reload cue stays
            // hidden in those cases.
            if (!s.WeaponOk) return 0;
            if (s.NoAmmoModel) return 0; // nothing to reload
            if (s.IsFuel)
            {
                if (!s.FuelHasPercent)
                {
                    // Raw fuel has no low state, only empty or not. It is 2 if reserve fuel
                    // remains, otherwise 3.
                    if (s.FuelAmount <= 0) return (s.ReserveFuelRaw > 0f) ? 2 : 3;
                    return 0;
                }
                if (s.FuelPercent <= 0) return (s.ReserveFuelPercent > 0) ? 2 : 3;
                // 25% or less counts as low: 25 gives 1 and 26 gives 0.
                return (s.FuelPercent <= 25) ? 1 : 0;
            }
            string unused; int count; int max;
            // Uses the same count and capacity the card displays, so the cue and the readout
            // always agree.
            Loaded(s, out unused, out count, out max);
            if (max <= 0) return 0;
            if (count <= 0) return (s.ReserveRounds > 0) ? 2 : 3;
            if (count >= max) return 0;
            // The low threshold is a quarter of capacity, rounded, with a floor of 1. For example,
            // max 20 gives 5 and max 2 gives 1.
            int low = Mathf.Max(1, Mathf.RoundToInt(max * 0.25f));
            return count <= low ? 1 : 0;
        }
    }

    internal class AmmoPart : HudPart
    {
        public const int CanvasW = 172;
        public const int CanvasH = 46;
        public override string Title { get { return "Ammo"; } }
        public override void BuildPart()
        {
            Interval = 0.1f;
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s, H3udPlugin.S.AmmoReserve);
        }

        /// <summary>
        /// Draw is static and takes everything as arguments. Held ammo takes precedence over a held
        /// item, and both take precedence over the weapon card.
        /// </summary>
        public static void Draw(HudFrame f, HudSnapshot s, bool showReserve)
        {
        Plate(f);
        if (s.HeldAmmoOk)
        {
            DrawHeldAmmo(f, s); // a held magazine, clip or rounds
            return;
        }
        if (s.HeldItemOk && !string.IsNullOrEmpty(s.HeldItemName))
        {
            // Text rows sit at y 3, 14, 25 and 36, each trimmed to the number of characters that
            // fit the frame width.
            int itemChars = HudMath.FitChars(f.W, 0);
            f.Text(4, 3, HudMath.Trim(s.HeldItemName, itemChars), HudPalette.Amber);
            f.Text(4, 14, HudMath.Trim(s.HeldItemKind, itemChars), HudPalette.Dim);
            if (!string.IsNullOrEmpty(s.HeldItemFeature))
                f.Text(4, 25, HudMath.Trim(s.HeldItemFeature, itemChars), HudPalette.White);
            if (!string.IsNullOrEmpty(s.HeldItemExtra))
                f.Text(4, 36, HudMath.Trim(s.HeldItemExtra, itemChars), HudPalette.Cyan);
            return;
        }
        if (!s.WeaponOk)
        {
            f.Text(4, 3, "NO WEAPON", HudPalette.Dim);
            f.Text(4, 16, "IN HAND", HudPalette.Dim);
            return;
        }

        // With two weapons, 10 dots of width are reserved on the right for the L/R hand tag.
        int chars = HudMath.FitChars(f.W, s.TwoWeapons ? 10 : 0);
        f.Text(4, 3, HudMath.Trim(s.WeaponName, chars), HudPalette.Amber);
        if (s.TwoWeapons)
        {
            f.TextRight(f.W - 5, 3, s.HandTag == 1 ? "L" : "R", HudPalette.White);
        }
        if (!s.NoAmmoModel)
        {
            f.Text(4, 14, HudMath.Trim(s.RoundName, HudMath.FitChars(f.W, 0)),
                HudPalette.Dim);
        }

        if (!s.NoAmmoModel)
        {
            string loaded;
            int count;
            int max;
            AmmoState.Loaded(s, out loaded, out count, out max);
            // Chambered rounds are appended whenever a magazine is present. For example, "MAG
            // 29/30 +1".
            if (s.ChamberLive > 0 && s.HasMag && !s.IsFuel)
            {
                loaded = loaded + " +" + s.ChamberLive; // chambered rounds on top of the mag
            }
            f.Text(4, 25, loaded, HudPalette.White);
            if (max > 0)
            {
                int barX = 104;
                // The bar starts at x 104 and stops 8 dots short of the right edge, so it is 60
                // dots wide on the 172-dot canvas.
                int barW = f.W - barX - 8;
                f.Bar(barX, 26, barW, 5, count, max, BarColor(count, max), HudPalette.Dark);
            }
        }

        // Third line: spare ammo.
        if (s.IsFuel)
        {
            // The reserve line is drawn only when showReserve is on. It uses the percent form or
            // the rounded raw form to match how the loaded fuel is shown.
            if (s.FuelHasPercent && showReserve && s.ReserveFuelPercent > 0)
            {
                string r = "RES " + s.ReserveFuelPercent + "%";
                if (s.ReserveMags > 0) r += "  M" + s.ReserveMags;
                f.Text(4, 36, r, HudPalette.Cyan);
            }
            else if (!s.FuelHasPercent && showReserve && s.ReserveFuelRaw > 0f)
            {
                string r = "RES " + Mathf.RoundToInt(s.ReserveFuelRaw);
                if (s.ReserveMags > 0) r += "  M" + s.ReserveMags;
                f.Text(4, 36, r, HudPalette.Cyan);
            }
            else if (showReserve)
            {
                f.Text(4, 36, "RES 0  NO SPARE", HudPalette.Red);
            }
        }
        else if (showReserve)
        {
            string r = "RES " + s.ReserveRounds;
            if (s.ReserveMags > 0) r += "  M" + s.ReserveMags;
            f.Text(4, 36,
                s.ReserveRounds > 0 ? r : "RES 0  NO SPARE",
                s.ReserveRounds > 0 ? HudPalette.Cyan : HudPalette.Red);
        }
    }

    /// <summary>
    /// A held ammo container: its name, round type, count with a fill bar,
    /// and whether it loads into the held weapon.
    /// </summary>
    private static void DrawHeldAmmo(HudFrame f, HudSnapshot s)
    {
        // Falls back to the container name when there is no title.
        string title = string.IsNullOrEmpty(s.HeldAmmoTitle)
            ? s.HeldAmmoName : s.HeldAmmoTitle;
        int chars = HudMath.FitChars(f.W, 0);
        f.Text(4, 3, HudMath.Trim(title, chars), HudPalette.Amber);
        f.Text(4, 14, HudMath.Trim(s.HeldAmmoRound, chars), HudPalette.Dim);
        // Short prefix naming the container kind.
        string prefix = "MAG";
        // The prefix comes from an exact match on the container name. Any other name keeps "MAG".
        if (s.HeldAmmoName == "STRIP CLIP") prefix = "CLIP";
        else if (s.HeldAmmoName == "SPEEDLOADER") prefix = "SL";
        else if (s.HeldAmmoName == "ROUNDS") prefix = "RND";
        else if (s.HeldAmmoName == "FUEL CELL") prefix = "FUEL";
        int capacity = s.HeldAmmoCapacity;
        string line = capacity > 0
            ? prefix + " " + s.HeldAmmoRounds + "/" + capacity
            : prefix + " " + s.HeldAmmoRounds;
        f.Text(4, 25, line, HudPalette.White);
        if (capacity > 0)
        {
            int barX = 104;
            int barW = f.W - barX - 8;
            f.Bar(barX, 26, barW, 5, s.HeldAmmoRounds, capacity,
                BarColor(s.HeldAmmoRounds, capacity), HudPalette.Dark);
        }
        // A positive HeldFits shows LOADABLE and a negative one NOT LOADABLE. Zero, or AmmoWins
        // false, leaves the row blank.
        if (s.AmmoWins && s.HeldFits != 0)
        {
            f.Text(4, 36, s.HeldFits > 0 ? "LOADABLE" : "NOT LOADABLE",
                s.HeldFits > 0 ? HudPalette.Green : HudPalette.Red);
        }
    }

    // Fill color by fraction: red under a third, amber under two thirds.
    private static Color32 BarColor(int value, int max)
    {
        // For example, 10/30 (0.333) is red, 11/30 (0.367) is amber, 20/30 (0.667) is still amber,
        // and 21/30 is green.
        float frac = max > 0 ? (float)value / max : 0f;
        if (frac < 0.34f) return HudPalette.Red;
        if (frac < 0.67f) return HudPalette.Amber;
        return HudPalette.Green;
    }

    }
}
