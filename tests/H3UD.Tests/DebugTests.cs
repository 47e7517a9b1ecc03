using Dravirix.H3UD;
using Xunit;

namespace H3UD.Tests
{
    // HudDebug draws each panel from a sample snapshot, headless, as ASCII rows or text lines.
    public class DebugTests
    {
        // Whether the ASCII rows hold the text, drawn bright ('#' or '+') on a dim ground.
        private static bool AsciiShows(string ascii, string text)
        {
            string[] rows = ascii.TrimEnd('\n').Split('\n');
            DotSurface mask = new DotSurface(text.Length * 6, 7);
            mask.Text(0, 0, text, new UnityEngine.Color32(255, 255, 255, 255));
            int w = mask.W - 1;
            for (int oy = 0; oy + 7 <= rows.Length; oy++)
                for (int ox = 0; ox + w <= rows[oy].Length; ox++)
                {
                    bool all = true;
                    for (int i = 0; i < 7 * w && all; i++)
                    {
                        char ch = rows[oy + i / w][ox + i % w];
                        all = (ch == '#' || ch == '+') == (mask.Px[mask.Index(i % w, i / w)].a != 0);
                    }
                    if (all) return true;
                }
            return false;
        }

        [Fact]
        public void RendersPanelsAsAsciiAndTextLines()
        {
            // Compass: the tape with the hold "H" and the sample's two supply markers as "S".
            string compass = HudDebug.Render("Compass");
            Assert.Equal(40, compass.TrimEnd('\n').Split('\n').Length);
            Assert.True(AsciiShows(compass, "H"));
            Assert.True(AsciiShows(compass, "S"));
            Assert.Equal(new[] { "HDG 055 NE", "HOLD 38M NE", "SUPP 62M E", "SUPP 90M N" }, HudDebug.Lines("Compass"));

            // Status at 210x28: the second line (encryption count and wave) is drawn.
            HudSnapshot s = HudDebug.Sample();
            s.EncOk = true; s.EncType = "STATIC"; s.EncLeft = 2; s.EncTotal = 3;
            s.HoldActive = true; s.HoldPhaseNumber = 1; s.HoldPhaseTotal = 3;
            string status = HudDebug.Render("Status", s, 120f, true, true, true);
            string[] rows = status.TrimEnd('\n').Split('\n');
            Assert.Equal(28, rows.Length);
            Assert.Equal(210, rows[0].Length);
            Assert.True(AsciiShows(status, "HOLD 2/3  HACK 0:42"));
            Assert.True(AsciiShows(status, "ENC STATIC  2/3"));
            Assert.True(AsciiShows(status, "WAVE 2/3"));

            // Named samples: fuel shows its percent and its spare cells.
            Assert.True(AsciiShows(HudDebug.RenderPanel("Ammo", "fuel"), "FUEL 87%"));
            Assert.Contains("FUEL 12%", HudDebug.LinesOf("Ammo", "fuellow"));
            Assert.Contains("RES 150%  M2", HudDebug.LinesOf("Ammo", "fuelspare"));
            Assert.Equal(new[] { "RELOAD" }, HudDebug.LinesOf("Reload", "low"));

            // Mistakes: an unknown panel and an unknown sample.
            Assert.Equal("unknown panel: Radar", HudDebug.RenderPanel("Radar", "fuel"));
            Assert.Empty(HudDebug.LinesOf("Radar", "fuel"));
            Assert.Contains("MAG 12/30 +1", HudDebug.LinesOf("Ammo", "nosuchsample"));
        }
    }
}
