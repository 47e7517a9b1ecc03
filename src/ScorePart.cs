/*
 * Draws the TNH score strip at 5 Hz, and only while TNH data is present. The top row shows the
 * score; the row below shows the multiplier, hold progress and tokens.
 */
namespace Dravirix.H3UD
{
    /// <summary>
    /// TNH score strip: score, multiplier, hold progress and tokens.
    /// </summary>
    // ---------- TNH SCORE ----------

    internal class ScorePart : HudPart
    {
        public const int CanvasW = 132;
        public const int CanvasH = 24;
        public override string Title { get { return "Score"; } }
        public override void BuildPart()
        {
            Interval = 0.2f; // 5 Hz is plenty for the score
            Create(CanvasW, CanvasH);
        }

        public override bool Wanted(HudSnapshot s) { return s.TnhOk; }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s);
        }

        public static void Draw(HudFrame f, HudSnapshot s)
        {
        Plate(f);
        // Wanted already hides the part outside TNH, but Draw still handles that case itself.
        if (!s.TnhOk) // outside TNH: a dimmed placeholder
        {
            f.Text(4, 3, "SCORE", HudPalette.Dim);
            f.TextRight(f.W - 5, 3, "--", HudPalette.Dim);
            return;
        }
        f.Text(4, 3, "SCORE", HudPalette.Amber);
        f.TextRight(f.W - 5, 3,
            HudMath.FormatScore(s.Score), HudPalette.White);
        // Level and MaxLevels are floored at 1, so a zero level reads "HOLD 1/…".
        string sub = "×" + s.Mult + "  HOLD " + UnityEngine.Mathf.Max(1, s.Level) + "/" + UnityEngine.Mathf.Max(1, s.MaxLevels)
            + "  T" + s.Tokens;
        f.Text(4, 14, sub, HudPalette.Dim);
    }
    }
}
