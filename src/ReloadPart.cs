using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Reload cue above the ammo readout: empty AND no spare = NO AMMO,
    /// empty = RELOAD (both blinking red), low = a steady amber RELOAD.
    /// The judgment is AmmoState.Urgency.
    /// </summary>
    // ---------- RELOAD CUE ----------

    internal class ReloadPart : HudPart
    {
        public const int CanvasW = 138;
        public const int CanvasH = 16;
        private const float BlinkPeriod = 0.8f;
        private const float BlinkOn = 0.45f;
        public override string Title { get { return "Reload"; } }
        public override void BuildPart()
        {
            Interval = 0.1f;
            Create(CanvasW, CanvasH);
        }

        public override bool Wanted(HudSnapshot s)
        {
            // Hidden while the ammo is fine.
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
            f.Fill(0, 0, f.W, f.H, new UnityEngine.Color32(0, 0, 0, 0)); // quiet when nothing's burning
            return;
        }
        bool blink = level >= 2; // empty: loud
        if (blink && UnityEngine.Mathf.Repeat(HudPart.Now, BlinkPeriod) >= BlinkOn)
        {
            f.Fill(0, 0, f.W, f.H, new UnityEngine.Color32(0, 0, 0, 0)); // the blink's off-phase
            return;
        }
        Plate(f);
        f.TextCenter(f.W / 2, 4,
            level == 3 ? "NO AMMO" : "RELOAD",
            blink ? HudPalette.Red : HudPalette.Amber);
    }
    }
}
