/*
 * Draws three HUD readouts (weapon ammo, a reload warning and player health) from a HudSnapshot
 * onto fixed-size canvases. AmmoState turns the snapshot into a loaded-ammo label, count and
 * maximum, trying fuel, box-fed belt, loose belt, magazine, clip and chamber in that order.
 * Urgency reuses that count and maximum to grade ammo from 0 to 3. AmmoPart draws the full
 * readout, ReloadPart reports itself wanted only while Urgency is nonzero, and HealthPart shows
 * hit points with an optional bar. Each part sets a 0.10 interval and creates its canvas in
 * BuildPart, and Compose redraws it.
 */
using UnityEngine;

namespace Dravirix.H3UD
{
    // Loaded state of the held weapon for the HUD.
    internal static class AmmoState
    {
        /// <summary>
        /// Every path sets all three outputs; a max of -1 marks a count with no known ceiling,
        /// which makes callers skip the bar and makes Urgency report nothing.
        /// </summary>
        public static void Loaded(HudSnapshot s, out string text, out int count, out int max)
        {
            if (s.IsFuel)
            {
                text = "FUEL " + s.FuelPercent + "%";
                count = s.FuelPercent;
                max = 100;
                return;
            }

            if (s.BeltInBox)
            {
                // Box-fed belts merge magazine and belt rounds, so magazine 0 with belt 40 and no
                // capacity gives "MAG 40" with max -1; when both are empty the chamber readout is
                // used instead.
                count = s.MagRounds + s.BeltRounds;
                if (count <= 0)
                {
                    text = "CHM " + s.ChamberLive + "/" + s.ChamberCount;
                    count = s.ChamberLive;
                    max = Mathf.Max(s.ChamberCount, 1);
                    return;
                }

                if (s.MagCapacity > 0)
                {
                    max = s.MagCapacity;
                    text = "MAG " + count + "/" + max;
                    return;
                }

                max = -1;
                text = "MAG " + count;
                return;
            }

            // A loose belt is shown only while the magazine is empty; otherwise a weapon with a
            // magazine falls through to the magazine readout.
            if (s.HasBelt && s.BeltRounds > 0 && s.MagRounds <= 0)
            {
                text = "BELT " + s.BeltRounds;
                count = s.BeltRounds;
                max = -1;
                return;
            }

            if (s.HasMag)
            {
                text = "MAG " + s.MagRounds + "/" + s.MagCapacity;
                count = s.MagRounds;
                max = s.MagCapacity;
                return;
            }

            if (s.HasClip)
            {
                text = "CLIP " + s.ClipRounds + (s.ClipCapacity > 0 ? "/" + s.ClipCapacity : "");
                count = s.ClipRounds;
                // With no known clip capacity the rounds themselves become the max, at least 1, so
                // 5 rounds give "CLIP 5" and a full bar.
                max = s.ClipCapacity > 0 ? s.ClipCapacity : Mathf.Max(s.ClipRounds, 1);
                return;
            }

            // Chamber fallback keeps max at least 1, so Urgency and the bar never divide by zero.
            text = "CHM " + s.ChamberLive + "/" + s.ChamberCount;
            count = s.ChamberLive;
            max = Mathf.Max(s.ChamberCount, 1);
        }

        // 0 none, 1 low, 2 reload, 3 no ammo.
        public static int Urgency(HudSnapshot s)
        {
            if (!s.WeaponOk) return 0;

            if (s.NoAmmoModel) return 0;

            if (s.IsFuel)
            {
                // Fuel is graded on its own percentage: an empty tank with reserve fuel is 2 and
                // without reserve is 3, and 25 percent or less is 1.
                if (s.FuelPercent <= 0) return s.ReserveFuelPercent <= 0 ? 3 : 2;
                return s.FuelPercent <= 25 ? 1 : 0;
            }

            string ignore; int count; int max;
            Loaded(s, out ignore, out count, out max);
            // Counts without a ceiling have no ratio, so they never warn.
            if (max <= 0) return 0;
            if (count <= 0) return s.ReserveRounds <= 0 ? 3 : 2;
            if (count >= max) return 0;

            // The low limit is a quarter of max and never below 1: max 20 gives 5, so 5 rounds is
            // low and 6 is not; max 2 still gives 1.
            int lowLimit = Mathf.Max(1, Mathf.RoundToInt(max * 0.25f));
            return count <= lowLimit ? 1 : 0;
        }
    }

    internal class AmmoPart : HudPart
    {
        public const int CanvasW = 172;
        public const int CanvasH = 46;

        public override string Title
        {
            get { return "Ammo"; }
        }

        public override void BuildPart()
        {
            Interval = 0.10f;
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s, H3udPlugin.S.AmmoReserve);
        }

        /// <summary>
        /// Precedence is held ammo, then a named held item, then the no-weapon text, then the
        /// weapon readout; the caller decides whether the reserve line appears.
        /// </summary>
        public static void Draw(HudFrame f, HudSnapshot s, bool showReserve)
        {
            Plate(f);

            if (s.HeldAmmoOk)
            {
                DrawHeldAmmo(f, s);
                return;
            }

            if (s.HeldItemOk && !string.IsNullOrEmpty(s.HeldItemName))
            {
                f.Text(4, 3, HudMath.Trim(s.HeldItemName, 27), HudPalette.Amber);
                f.Text(4, 14, HudMath.Trim(s.HeldItemKind, 27), HudPalette.Dim);
                if (!string.IsNullOrEmpty(s.HeldItemFeature)) f.Text(4, 25, HudMath.Trim(s.HeldItemFeature, 27), HudPalette.White);
                if (!string.IsNullOrEmpty(s.HeldItemExtra)) f.Text(4, 36, HudMath.Trim(s.HeldItemExtra, 27), HudPalette.Cyan);
                return;
            }

            if (!s.WeaponOk)
            {
                f.Text(4, 3, "NO WEAPON", HudPalette.Dim);
                f.Text(4, 16, "IN HAND", HudPalette.Dim);
                return;
            }

            // With two weapons the name is cut shorter to leave room for the hand tag at the right
            // edge; HandTag 1 shows L and any other value R.
            int nameWidth = s.TwoWeapons ? 24 : 27;
            f.Text(4, 3, HudMath.Trim(s.WeaponName, nameWidth), HudPalette.Amber);
            if (s.TwoWeapons) f.TextRight(f.W - 5, 3, s.HandTag == 1 ? "L" : "R", HudPalette.White);
            if (!s.NoAmmoModel) f.Text(4, 14, HudMath.Trim(s.RoundName, 27), HudPalette.Dim);

            if (!s.NoAmmoModel)
            {
                string loaded;
                int count;
                int max;
                AmmoState.Loaded(s, out loaded, out count, out max);
                // Chambered rounds are added only to magazine text, as in "MAG 29/30 +1"; the bar
                // still uses the count without them.
                if (s.ChamberLive > 0 && s.HasMag && !s.IsFuel) loaded += " +" + s.ChamberLive;
                f.Text(4, 25, loaded, HudPalette.White);

                if (max > 0)
                {
                    int barX = 104;
                    // The bar runs from x 104 to 8 pixels before the right edge, 60 pixels on the
                    // 172-wide canvas.
                    int barW = f.W - barX - 8;
                    f.Bar(barX, 26, barW, 5, count, max, BarColor(count, max), HudPalette.Dark);
                }
            }

            // Fuel weapons return here, so the rounds reserve line never appears for them; with
            // showReserve off, the bottom row stays empty.
            if (s.IsFuel)
            {
                if (showReserve && s.ReserveFuelPercent > 0)
                {
                    string fuel = "RES " + s.ReserveFuelPercent + "%";
                    if (s.ReserveMags > 0) fuel += "  M" + s.ReserveMags;
                    f.Text(4, 36, fuel, HudPalette.Cyan);
                }
                else if (showReserve)
                {
                    f.Text(4, 36, "RES 0  NO SPARE", HudPalette.Red);
                }
                return;
            }

            if (showReserve)
            {
                string reserve = "RES " + s.ReserveRounds;
                if (s.ReserveMags > 0) reserve += "  M" + s.ReserveMags;
                f.Text(4, 36, s.ReserveRounds > 0 ? reserve : "RES 0  NO SPARE", s.ReserveRounds > 0 ? HudPalette.Cyan : HudPalette.Red);
            }
        }

        private static void DrawHeldAmmo(HudFrame f, HudSnapshot s)
        {
            f.Text(4, 3, s.HeldAmmoName, HudPalette.Amber);
            f.Text(4, 14, HudMath.Trim(s.HeldAmmoRound, 27), HudPalette.Dim);

            string unit = "MAG";
            // The unit depends on an exact name match; any other name keeps MAG.
            if (s.HeldAmmoName == "STRIP CLIP") unit = "CLIP";
            else if (s.HeldAmmoName == "SPEEDLOADER") unit = "SL";
            else if (s.HeldAmmoName == "ROUNDS") unit = "RND";

            int cap = s.HeldAmmoCapacity;
            string count = cap > 0 ? unit + " " + s.HeldAmmoRounds + "/" + cap : unit + " " + s.HeldAmmoRounds;
            f.Text(4, 25, count, HudPalette.White);
            if (cap > 0)
            {
                int barX = 104;
                int barW = f.W - barX - 8;
                f.Bar(barX, 26, barW, 5, s.HeldAmmoRounds, cap, BarColor(s.HeldAmmoRounds, cap), HudPalette.Dark);
            }

            // The sign of HeldFits picks the text: positive is loadable, negative is not, zero
            // draws nothing.
            if (s.AmmoWins && s.HeldFits != 0)
                f.Text(4, 36, s.HeldFits > 0 ? "LOADABLE" : "NOT LOADABLE", s.HeldFits > 0 ? HudPalette.Green : HudPalette.Red);
        }

        private static Color32 BarColor(int value, int max)
        {
            // Under a third is red, under two thirds amber, otherwise green: 10 of 30 is red, 20
            // of 30 amber and 21 of 30 green.
            float f = max > 0 ? (float)value / max : 0f;
            if (f <= 0.001f) return HudPalette.Red;
            if (f < 0.34f) return HudPalette.Red;
            if (f < 0.67f) return HudPalette.Amber;
            return HudPalette.Green;
        }
    }

    // Warns while the held weapon runs low or needs a reload; blinks when empty.
    internal class ReloadPart : HudPart
    {
        public const int CanvasW = 138;
        public const int CanvasH = 16;
        /// <summary>
        /// Within each 0.8 second cycle the warning shows for the first 0.45 seconds and is hidden
        /// for the rest.
        /// </summary>
        private const float BlinkPeriod = 0.8f;
        private const float BlinkOn = 0.45f;

        public override string Title
        {
            get { return "Reload"; }
        }

        public override void BuildPart()
        {
            Interval = 0.10f;
            Create(CanvasW, CanvasH);
        }

        public override bool Wanted(HudSnapshot s)
        {
            return AmmoState.Urgency(s) != 0;
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s);
        }

        public static void Draw(HudFrame f, HudSnapshot s)
        {
            int level = AmmoState.Urgency(s);
            if (level == 0)
            {
                // Level 0 leaves the canvas fully transparent instead of drawing the plate.
                f.Fill(0, 0, f.W, f.H, new Color32(0, 0, 0, 0));
                return;
            }

            bool strong = level >= 2;
            // Only levels 2 and 3 blink; level 1 stays steady in amber.
            bool flash = strong && Mathf.Repeat(Now, BlinkPeriod) >= BlinkOn;
            if (flash)
            {
                f.Fill(0, 0, f.W, f.H, new Color32(0, 0, 0, 0));
                return;
            }

            Plate(f);
            f.TextCenter(f.W / 2, 4, level == 3 ? "NO AMMO" : "RELOAD", strong ? HudPalette.Red : HudPalette.Amber);
        }
    }

    // Player health readout.
    internal class HealthPart : HudPart
    {
        public const int CanvasW = 112;
        public const int CanvasH = 26;

        public override string Title
        {
            get { return "Health"; }
        }

        public override void BuildPart()
        {
            Interval = 0.10f;
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s, H3udPlugin.S.HealthBar, Now);
        }

        public static void Draw(HudFrame f, HudSnapshot s, bool showBar, float now)
        {
            Plate(f);

            if (!s.BodyOk)
            {
                f.Text(4, 3, "HP --", HudPalette.Dim);
                return;
            }

            // A max health that is not positive is treated as 100, and below 30 percent health the
            // value blinks dim for the first 0.45 seconds of each 0.9 second cycle.
            float max = s.MaxHealth > 0f ? s.MaxHealth : 100f;
            bool low = Mathf.Clamp01(s.Health / max) < 0.30f;
            Color32 color = low ? HudPalette.Red : HudPalette.White;
            if (low && Mathf.Repeat(now, 0.9f) < 0.45f) color = HudPalette.Dim;

            int maxInt = Mathf.RoundToInt(max);
            // The shown number is clamped to 0 through max, while the bar receives the raw health.
            int healthInt = Mathf.Clamp(Mathf.RoundToInt(s.Health), 0, maxInt);
            f.Text(4, 3, "HP", HudPalette.Amber);
            f.TextRight(f.W - 5, 3, healthInt + "/" + maxInt, color);

            if (showBar)
            {
                const int barX = 4;
                // Width is the canvas minus 12, leaving 4 pixels on the left and 8 on the right,
                // so 100 on the 112-wide canvas.
                int barW = f.W - barX * 3;
                f.Bar(barX, 15, barW, 8, s.Health, max, low ? HudPalette.Red : HudPalette.Green, HudPalette.Dark);
            }
        }
    }
}
