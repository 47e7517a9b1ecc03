using FistVR;
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Status strip: the TNH phase and hold line with the way to the hold,
    /// plus encounter and wave counters; outside TNH just the heading.
    /// </summary>
    // ---------- STATUS STRIP ----------

    internal class StatusPart : HudPart
    {
        public const int CanvasW = 210;
        public const int CanvasH = 28;
        public override string Title { get { return "Status"; } }
        public override void BuildPart()
        {
            Interval = 0.1f;
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s);
        }

        public static void Draw(HudFrame f, HudSnapshot s)
        {
        Plate(f);

        string main;
        Color32 col = HudPalette.White;
        if (s.TnhOk)
        {
            if (s.HoldOk)
            {
                string timer = s.HoldTimer > 0.5f
                    ? " " + HudMath.FormatClock(s.HoldTimer) : "";
                main = s.PhaseName + " " + s.HoldNumber + "/" + s.HoldTotal + "  " + s.HoldStateName + timer;
            }
            else
            {
                main = s.PhaseName + " " + UnityEngine.Mathf.Max(1, s.Level) + "/" + UnityEngine.Mathf.Max(1, s.MaxLevels);
            }
            col = s.HoldOk ? HudPalette.White : HudPalette.Amber;
        }
        else
        {
            main = "HDG " + UnityEngine.Mathf.RoundToInt(s.Heading).ToString("000");
        }
        f.Text(4, 3, main, col);

        // Right end of the line: where to go -- the one big destination.
        if (s.TnhOk && s.HoldOk)
        {
            string dest = HudMath.FormatDistance(s.HoldDistance) + " " + HudMath.Cardinal(s.HoldBearing);
            f.TextRight(f.W - 5, 3, dest, HudPalette.Dim);
        }

        // Second line -- TNH only: enemy counter + wave progress.
        if (s.TnhOk && s.EncOk)
        {
            string enc = "ENC " + HudMath.Trim(s.EncType, 12)
                + "  " + s.EncLeft + "/" + Mathf.Max(s.EncTotal, s.EncLeft);
            f.Text(4, 15, enc, HudPalette.Red);
        }
        if (s.TnhOk && s.HoldActive && s.HoldPhaseTotal > 0)
        {
            string hold = "WAVE " + UnityEngine.Mathf.Clamp(s.HoldPhaseNumber + 1, 1, s.HoldPhaseTotal) + "/" + s.HoldPhaseTotal;
            f.TextRight(f.W - 5, 15, hold, HudPalette.Amber);
        }
    }
    }
}
