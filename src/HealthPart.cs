/*
 * Shows current over maximum health, refreshed at 10 Hz, with an optional fill bar. Below 30% the
 * text turns red and blinks dim; without body data it shows a placeholder.
 */
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Health card: current/max health, blinking when low, with an
    /// optional bar.
    /// </summary>

    // ---------- HEALTH ----------

    internal class HealthPart : HudPart
    {
        public const int CanvasW = 112;
        public const int CanvasH = 26;
        public override string Title { get { return "Health"; } }
        public override void BuildPart()
        {
            Interval = 0.1f; // 10 Hz
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s, H3udPlugin.S.HealthBar, HudPart.Now);
        }

        public static void Draw(HudFrame f, HudSnapshot s, bool showBar, float now)
        {
        Plate(f);
        if (!s.BodyOk)
        {
            f.Text(4, 3, "HP --", HudPalette.Dim);
            return;
        }
        // A non-positive maximum falls back to 100.
        float max = s.MaxHealth > 0f ? s.MaxHealth : 100f;
        bool low = UnityEngine.Mathf.Clamp01(s.Health / max) < 0.3f;
        Color32 col = low ? HudPalette.Red : HudPalette.White;
        // The blink cycle lasts 0.9 s, with the text dimmed for the first 0.45 s of each cycle.
        if (low && UnityEngine.Mathf.Repeat(now, 0.9f) < 0.45f)
        {
            col = HudPalette.Dim;
        }
        int capacity = UnityEngine.Mathf.RoundToInt(max);
        // The shown value is clamped to 0..max. For example, 130 of 100 reads "100/100".
        int shown = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(s.Health), 0, capacity);
        f.Text(4, 3, "HP", HudPalette.Amber);
        f.TextRight(f.W - 5, 3, shown + "/" + capacity, col);
        if (showBar)
        {
            int x = 4;
            int barW = f.W - 12;
            f.Bar(x, 15, barW, 8, s.Health, max, low ? HudPalette.Red : HudPalette.Green, HudPalette.Dark);
        }
    }
    }
}
