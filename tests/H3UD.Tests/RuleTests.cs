/*
 * Checks the static rules behind the panels without building a game world. Covered are HudMath
 * geometry, smoothing, colour parsing and text formats, AmmoState urgency and loaded text from
 * hand-filled snapshots, and HudData panel ownership, load checks, barrel picks and score. Further
 * tests cover HudChrome hit bands, ScanBudget throttling, grenade edge projection, Perf logging,
 * DotFont drawing and GameCompat fallbacks. Tests that change static state (ScanBudget, Perf, the
 * plugin log, the console writer) put it back in finally blocks, so the other tests see it
 * unchanged.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Dravirix.H3UD;
using FistVR;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // The rules the jobs rest on; no world needed.
    public class RuleTests
    {
        /// <summary>
        /// Compares floats with an absolute tolerance of 0.01 and puts both values in the failure
        /// message.
        /// </summary>
        private static void Near(float want, float got) { Assert.True(Math.Abs(want - got) < 0.01f, want + " != " + got); }

        [Fact]
        public void HudMathBearingsAndShortestDelta()
        {
            Vector3 o = new Vector3(0f, 1.7f, 0f);
            // Bearings are measured clockwise from +Z toward +X, so (-5, -5) gives 225.
            Near(0f, HudMath.Bearing(o, new Vector3(0f, 30f, 10f)));       // ahead, height ignored
            Near(90f, HudMath.Bearing(o, new Vector3(10f, 0f, 0f)));
            Near(225f, HudMath.Bearing(o, new Vector3(-5f, 0f, -5f)));
            Near(20f, HudMath.ShortestDelta(350f, 10f));                   // across north
            Near(-20f, HudMath.ShortestDelta(10f, 350f));
            // -270 wraps to 90 and 720 wraps to 0, and the shortest turn from 90 to 0 is -90.
            Near(-90f, HudMath.ShortestDelta(-270f, 720f));                // wraps big inputs
            Near(123f, HudMath.HorizonHeading(0f, 1f, 0.001f, 123f));     // straight up: last heading
            // 44 already reads NE, and -10 wraps round to N.
            Assert.Equal("NE", HudMath.Cardinal(44f));
            Assert.Equal("N", HudMath.Cardinal(-10f));
            // LevelArrow returns 1 for a rise beyond the band, 0 inside it and -1 for a drop. With
            // the band clamped to 0, even -0.1 counts as a drop.
            Assert.Equal(1, HudMath.LevelArrow(1.5f, 1f));
            Assert.Equal(0, HudMath.LevelArrow(-0.5f, 1f));
            Assert.Equal(-1, HudMath.LevelArrow(-0.1f, -3f));              // a negative band is 0
        }

        [Fact]
        public void HudMathLagAlphaAndCurve()
        {
            Near(1f, HudMath.LerpAlpha(0.011f, 0f));                       // no lag: snap
            Near(0f, HudMath.LerpAlpha(0f, 120f));
            // 0.632 is 1 − e⁻¹: 0.12 s of frame time against a lag of 120 gives one time constant.
            Near(0.632f, HudMath.LerpAlpha(0.12f, 120f));                  // one time constant
            Near(0f, HudMath.CurveSag(0f, 0.9f));
            // The sag is r − √(r² − x²): 0.5 − √(0.25 − 0.09) = 0.5 − 0.4 = 0.1. Beyond the radius
            // it stops at r itself.
            Near(0.1f, HudMath.CurveSag(0.3f, 0.5f));
            Near(0.5f, HudMath.CurveSag(0.8f, 0.5f));                      // beyond the radius
            Near(0f, HudMath.CurveSag(0.3f, 0f));                          // flat
            // asin(0.45 / 0.9) = asin(0.5) = 30°. An offset past the radius stops at -90, and a
            // radius of 0 gives 0.
            Near(30f, HudMath.CurveYawDeg(0.45f, 0.9f));
            Near(-90f, HudMath.CurveYawDeg(-2f, 0.9f));
            Near(0f, HudMath.CurveYawDeg(0.45f, 0f));
        }

        [Fact]
        public void HudMathHexColours()
        {
            Color32 fb = new Color32(1, 2, 3, 4);
            // Whitespace and a leading '#' are allowed. Six digits give RGB with alpha 255.
            Assert.True(HudTest.Same(new Color32(0, 255, 0, 255), HudMath.ParseHexColor(" #00FF00 ", fb)));
            // Eight digits are read as AARRGGBB: 0x80 = 128 alpha, then ff, 00 and 0x10 = 16.
            Assert.True(HudTest.Same(new Color32(255, 0, 16, 128), HudMath.ParseHexColor("80ff0010", fb)));
            // Non-hex digits, a length of three and null all return the fallback.
            Assert.True(HudTest.Same(fb, HudMath.ParseHexColor("GG0000", fb)));
            Assert.True(HudTest.Same(fb, HudMath.ParseHexColor("FFF", fb)));
            Assert.True(HudTest.Same(fb, HudMath.ParseHexColor(null, fb)));
            // Scaling rounds each channel (127.5 becomes 128, 100 becomes 50) and keeps alpha.
            Assert.True(HudTest.Same(new Color32(128, 50, 0, 9), HudMath.Scale(new Color32(255, 100, 0, 9), 0.5f)));
        }

        [Fact]
        public void HudMathFormats()
        {
            Assert.Equal("1,234,567", HudMath.FormatScore(1234567));
            Assert.Equal("-1,234", HudMath.FormatScore(-1234));
            Assert.Equal("999", HudMath.FormatScore(999));
            // Seconds are cut rather than rounded (75.9 reads 1:15), and negative times read 0:00.
            Assert.Equal("1:15", HudMath.FormatClock(75.9f));
            Assert.Equal("0:05", HudMath.FormatClock(5f));
            Assert.Equal("0:00", HudMath.FormatClock(-3f));
            Assert.Equal("10M", HudMath.FormatDistance(9.6f));              // under 10: rounded
            Assert.Equal("38M", HudMath.FormatDistance(38.9f));             // else cut
            Assert.Equal("0M", HudMath.FormatDistance(-2f));
            // Underscores become spaces and the result is cut to 12 characters. Input that is only
            // blanks and underscores gives "".
            Assert.Equal("ARMOR PIERCI", HudMath.RoundClassAbbrev("Armor_Piercing_Incendiary"));
            Assert.Equal("", HudMath.RoundClassAbbrev(" _ "));
            Assert.Equal("AK", HudMath.Trim("AKM", 2));
            Assert.Equal("", HudMath.Trim(null, 5));
            Assert.Equal(27, HudMath.FitChars(172, 0));
            Assert.Equal(0, HudMath.FitChars(10, 4));
            // Cells are value/max of the width, so 15/30 of 10 is 5. Values over the maximum fill
            // every cell, and a maximum of 0 gives none.
            Assert.Equal(5, HudMath.BarCells(15f, 30f, 10));
            Assert.Equal(10, HudMath.BarCells(40f, 30f, 10));
            Assert.Equal(0, HudMath.BarCells(5f, 0f, 10));
        }

        /// <summary>
        /// Builds a snapshot of a loaded gun with one chamber. A capacity of 0 means no magazine.
        /// </summary>
        private static HudSnapshot Gun(int mag, int cap, int chamber, int reserve)
        {
            HudSnapshot s = new HudSnapshot();
            s.WeaponOk = true; s.HasMag = cap > 0; s.MagRounds = mag; s.MagCapacity = cap;
            s.ChamberLive = chamber; s.ChamberCount = 1; s.ReserveRounds = reserve;
            return s;
        }

        [Fact]
        public void AmmoStateUrgencyAndLoaded()
        {
            // Levels: 0 means nothing to show, 1 low, 2 empty with spares and 3 empty with none.
            // Guns with no ammo model always stay at 0.
            Assert.Equal(0, AmmoState.Urgency(new HudSnapshot()));         // no gun
            HudSnapshot flint = Gun(0, 0, 0, 0); flint.NoAmmoModel = true;
            Assert.Equal(0, AmmoState.Urgency(flint));
            Assert.Equal(0, AmmoState.Urgency(Gun(30, 30, 1, 0)));
            Assert.Equal(0, AmmoState.Urgency(Gun(9, 30, 1, 0)));
            Assert.Equal(1, AmmoState.Urgency(Gun(8, 30, 1, 0)));          // a quarter: low
            Assert.Equal(2, AmmoState.Urgency(Gun(0, 30, 0, 60)));         // empty, spares
            Assert.Equal(3, AmmoState.Urgency(Gun(0, 30, 0, 0)));          // empty, none
            // Fuel uses the same levels: 20% is low, 0% with 50% in reserve is 2, and a raw amount
            // of 0 with a raw reserve of 0 is 3.
            HudSnapshot fuel = Gun(0, 100, 0, 0); fuel.IsFuel = true; fuel.FuelHasPercent = true; fuel.FuelPercent = 20;
            Assert.Equal(1, AmmoState.Urgency(fuel));
            fuel.FuelPercent = 0; fuel.ReserveFuelPercent = 50;
            Assert.Equal(2, AmmoState.Urgency(fuel));
            fuel.FuelHasPercent = false; fuel.FuelAmount = 0; fuel.ReserveFuelRaw = 0f;
            Assert.Equal(3, AmmoState.Urgency(fuel));

            string text; int count, max;
            AmmoState.Loaded(Gun(12, 30, 1, 0), out text, out count, out max);
            Assert.Equal("MAG 12/30", text); Assert.Equal(12, count); Assert.Equal(30, max);
            fuel.FuelAmount = 42;
            AmmoState.Loaded(fuel, out text, out count, out max);
            // Fuel without a percent shows the raw amount, and max 0 leaves nothing to fill a bar
            // with.
            Assert.Equal("FUEL 42", text); Assert.Equal(0, max);
            HudSnapshot belt = Gun(0, 0, 0, 0); belt.HasBelt = true; belt.BeltRounds = 100;
            AmmoState.Loaded(belt, out text, out count, out max);
            Assert.Equal("BELT 100", text);
            belt.HasMag = true; belt.BeltInBox = true; belt.MagRounds = 50; belt.MagCapacity = 50;
            AmmoState.Loaded(belt, out text, out count, out max);
            // The box count and the belt count are added (50 + 100) but shown over the box
            // capacity alone.
            Assert.Equal("MAG 150/50", text);                              // box and belt together
            HudSnapshot clip = Gun(0, 0, 0, 0); clip.HasClip = true; clip.ClipRounds = 3;
            AmmoState.Loaded(clip, out text, out count, out max);
            Assert.Equal("CLIP 3", text); Assert.Equal(3, max);
            // A revolver has no magazine, so the live chambers are shown out of the chamber count.
            HudSnapshot revolver = Gun(0, 0, 4, 0); revolver.ChamberCount = 6;
            AmmoState.Loaded(revolver, out text, out count, out max);
            Assert.Equal("CHM 4/6", text); Assert.Equal(6, max);
        }

        [Fact]
        public void HudDataOwnerHandAndLoadCheck()
        {
            // Three flag and distance pairs. The nearest flagged candidate wins, ties go to the
            // earlier one, and with none flagged the result is 0.
            Assert.Equal(0, HudData.PanelOwner(true, 0.5f, true, 0.5f, true, 0.5f));   // ties: weapon
            Assert.Equal(1, HudData.PanelOwner(true, 0.6f, true, 0.4f, false, float.MaxValue));
            Assert.Equal(2, HudData.PanelOwner(true, 0.6f, true, 0.5f, true, 0.3f));
            Assert.Equal(1, HudData.PanelOwner(false, float.MaxValue, true, 0.5f, false, 0.1f));
            Assert.Equal(0, HudData.PanelOwner(false, 1f, false, 1f, false, 1f));
            // True on a tie, false once the second distance is smaller.
            Assert.True(HudData.PreferRight(0.4f, 0.4f));
            Assert.False(HudData.PreferRight(0.4f, 0.39f));

            HudSnapshot gun = new HudSnapshot();
            gun.WeaponOk = true; gun.WeaponRoundType = FireArmRoundType.a556;
            gun.WeaponMagType = FireArmMagazineType.AR15; gun.WeaponClipType = FireArmClipType.mNone;
            HudSnapshot held = new HudSnapshot();
            held.HeldKind = 1; held.HeldMagType = FireArmMagazineType.AR15; held.HeldRoundType = FireArmRoundType.a9mm;
            // Result 1 means it fits, -1 that it does not and 0 that there is no gun to check
            // against. Magazine format is compared first, and calibre only when the gun lists no
            // format.
            Assert.Equal(1, HudData.LoadCheck(gun, held));                // format decides, not calibre
            held.HeldMagType = FireArmMagazineType.mNone;
            Assert.Equal(-1, HudData.LoadCheck(gun, held));
            gun.WeaponMagType = FireArmMagazineType.mNone;
            Assert.Equal(-1, HudData.LoadCheck(gun, held));               // no formats: calibre
            held.HeldKind = 2; held.HeldClipType = FireArmClipType.Stripper5; held.HeldRoundType = FireArmRoundType.a556;
            // A stripper clip does not fit a gun whose clip type is mNone.
            Assert.Equal(-1, HudData.LoadCheck(gun, held));
            held.HeldKind = 4;
            Assert.Equal(1, HudData.LoadCheck(gun, held));                // a loose round: calibre
            Assert.Equal(0, HudData.LoadCheck(new HudSnapshot(), held));  // no gun
        }

        [Fact]
        public void HudDataBarrelPicksAndScore()
        {
            // The pick searches from the start index for the first set bit and wraps past the end.
            // A start past the count is clamped to the last barrel. An empty mask or a count of 0
            // gives -1.
            Assert.Equal(0, HudData.DerringerBarrelPick(1, 3, 0x1));       // wraps round
            Assert.Equal(1, HudData.DerringerBarrelPick(1, 3, 0x3));
            Assert.Equal(2, HudData.DerringerBarrelPick(7, 3, 0x6));       // clamped start
            Assert.Equal(-1, HudData.DerringerBarrelPick(0, 3, 0));
            Assert.Equal(-1, HudData.DerringerBarrelPick(0, 0, 0x1));
            Assert.Equal(1, HudData.BreakActionBarrelIndex(0x2, 0x3, 2));  // cocked and loaded
            Assert.Equal(1, HudData.BreakActionBarrelIndex(0x1, 0x2, 2));  // else lowest loaded
            Assert.Equal(-1, HudData.BreakActionBarrelIndex(0x3, 0, 2));
            Assert.Equal(-1, HudData.BreakActionBarrelIndex(0x1, 0x1, 0));

            Assert.Equal(0, HudData.ScoreFromNums(null, 4));
            // Weights 12000 and 12 for the first two counters and 0 for the third: (12000 + 60) ×
            // 2 = 24120.
            Assert.Equal(24120, HudData.ScoreFromNums(new[] { 1, 5, 7 }, 2)); // counter 2 not counted
            int[] many = new int[20];
            many[4] = 1; many[16] = 999;                                   // past the weights: ignored
            // Counter 4 carries a weight of 300.
            Assert.Equal(300, HudData.ScoreFromNums(many, 1));
        }

        [Fact]
        public void ChromeHitBandAndScanBudget()
        {
            // For a 100×60 panel, x = 95 falls in the width band and y = 5 in the height band. Up
            // to 6 dots left of the edge moves the panel, and 7 does nothing.
            Assert.Equal(HudChrome.AxisW, HudChrome.HitBand(100, 60, 95, 30));
            Assert.Equal(HudChrome.AxisH, HudChrome.HitBand(100, 60, 50, 5));
            Assert.Equal(HudChrome.AxisMove, HudChrome.HitBand(100, 60, -6, 45));   // just outside
            Assert.Equal(HudChrome.AxisNone, HudChrome.HitBand(100, 60, -7, 45));
            Assert.Equal(HudChrome.AxisNone, HudChrome.HitBand(100, 60, 50, 30));   // the middle
            Assert.Equal(HudChrome.AxisW, HudChrome.HitBand(24, 60, 15, 11));       // W wins the corner

            // The budget is static, so it is reset before and after the test to keep other tests
            // from seeing it.
            ScanBudget.Reset();
            try
            {
                // One grant per frame, then a gap in seconds before the next one.
                Assert.True(ScanBudget.TakeAt(-50, 1f, 0.25f));
                Assert.False(ScanBudget.TakeAt(-50, 1.5f, 0.25f));     // same frame
                Assert.False(ScanBudget.TakeAt(-49, 1.2f, 0.25f));     // inside the gap
                Assert.True(ScanBudget.TakeAt(-48, 1.25f, 0.25f));
                Assert.True(ScanBudget.TakeAt(-47, 1.5f, 0.001f));
                // A gap below 20 ms is raised to 20 ms: 1.51 − 1.5 = 10 ms is refused, and 30 ms
                // later a grant goes through even with a gap of 0.
                Assert.False(ScanBudget.TakeAt(-46, 1.51f, 0.001f));   // 20 ms floor
                Assert.True(ScanBudget.TakeAt(-45, 1.53f, 0f));
            }
            finally { ScanBudget.Reset(); }
        }

        [Fact]
        public void GrenadeProjectsOntoThePanelEdge()
        {
            Vector3 eye = new Vector3(0f, 0f, 0.5f);
            // Eye at z 0.5, panel 240×160 with a 4-dot margin. A point toward −Z is ahead and
            // lands at the top centre (120, 4).
            Vector2 ahead = GrenadePart.ProjectToDots(new Vector3(0f, 0f, -3f), eye, 240, 160);
            Near(120f, ahead.x); Near(4f, ahead.y);                             // ahead = top
            Vector2 behind = GrenadePart.ProjectToDots(new Vector3(0f, -1f, 9f), eye, 240, 160);
            // Behind lands at the bottom edge, 160 − 4 = 156.
            Near(120f, behind.x); Near(156f, behind.y);
            Vector2 side = GrenadePart.ProjectToDots(new Vector3(-2f, 0f, 0.5f), eye, 240, 160);
            // A point level with the eye toward −X lands on the x = 236 edge at mid height, 80.
            Near(236f, side.x); Near(80f, side.y);
            Vector2 above = GrenadePart.ProjectToDots(new Vector3(0.01f, 2f, 0.5f), eye, 240, 160);
            Near(120f, above.x); Near(4f, above.y);                             // overhead: top
        }

        [Fact]
        public void PerfWritesOneLineAtMostEveryFiveSeconds()
        {
            TextWriter stdout = Console.Out;
            StringWriter log = new StringWriter();
            // The test reads the lines the plugin log writes to the console. The writer, the log
            // source and Perf.Enabled are all restored in the finally block.
            Console.SetOut(log);
            ManualLogSource keep = H3udPlugin.Log;
            H3udPlugin.Log = new ManualLogSource("H3UD");
            Perf.Enabled = true;
            try
            {
                EngineHost.Frame(6f);                                 // past any earlier flush
                Perf.Note("gauge", 7);
                Perf.Tally("tick"); Perf.Tally("tick");
                Perf.Start(); Perf.Stop("t-scan", 3);                 // first stop of a period: flush
                // The second run of the first period goes into the next line, since the first stop
                // already flushed.
                Perf.Start(); Perf.Stop("t-scan", 5);
                Perf.Stop("t-scan", 100);                            // no Start: dropped
                Assert.Single(Regex.Matches(log.ToString(), "perf 5s:"));
                EngineHost.Frame(5.1f);
                Perf.Start(); Perf.Stop("t-scan", 1);
                string[] lines = Regex.Split(log.ToString().Trim(), "\r?\n");
                Assert.Equal(2, lines.Length);
                // One run with 3 items averages 3, and the two tallies give tick=2.
                Assert.Matches(@"^\[Info   :  H3UD\] perf 5s:.* t-scan runs=1 avg=\d+\.\d\dms items=3 .*gauge=7 .*tick=2", lines[0]);
                // The second period holds runs with 5 and 1 items, which average 3. Tallies reset
                // to 0 after a flush, while the noted gauge value 7 carries over.
                Assert.Matches(@" t-scan runs=2 avg=\d+\.\d\dms items=3 .*gauge=7 .*tick=0", lines[1]);
            }
            finally
            {
                Perf.Enabled = false;
                H3udPlugin.Log = keep;
                Console.SetOut(stdout);
            }
        }

        // Glyphs read back row by row; TextRight ends where Measure says; fallback.
        [Fact]
        public void DotFontDrawsGlyphRowsMeasuresAndFallsBack()
        {
            DotSurface surf = new DotSurface(60, 20);
            Color32 c = new Color32(255, 255, 255, 255);
            // Text returns the x just past the drawn text, which is the start plus Measure.
            Assert.Equal(2 + DotFont.Measure("Ok7@"), surf.Text(2, 1, "Ok7@", c));
            string upper = "OK7";
            for (int i = 0; i < 4; i++)
            {
                int glyph = i < 3 ? DotFont.IndexOf(upper[i]) : DotFont.Fallback;
                for (int row = 0; row < 7; row++)
                {
                    int bits = 0;
                    // Each 6-dot cell row is packed leftmost column first, so 0x20 is column 0.
                    for (int col = 0; col < 6; col++)
                        if (surf.Px[surf.Index(2 + i * 6 + col, 1 + row)].a != 0) bits |= 0x20 >> col;
                    // Glyph rows are 5 bits wide, and shifting them left by one leaves the sixth
                    // column as the blank gap.
                    Assert.Equal(DotFont.Row(glyph, row) << 1, bits);          // the gap column blank
                }
            }
            // Lower case maps to the upper-case glyph, '@' uses the fallback glyph, and × has a
            // glyph of its own.
            Assert.Equal(DotFont.IndexOf('K'), DotFont.IndexOf('k'));
            Assert.Equal(DotFont.Fallback, DotFont.IndexOf('@'));
            Assert.NotEqual(DotFont.Fallback, DotFont.IndexOf('\u00D7'));
            Assert.Equal(0, DotFont.Measure(null));
            Assert.Equal(0, DotFont.Measure(""));

            DotSurface right = new DotSurface(60, 7);
            right.TextRight(50, 0, "MAG 12", c);
            int first = 60, last = -1;
            for (int x = 0; x < 60; x++)
                for (int y = 0; y < 7; y++)
                    if (right.Px[right.Index(x, y)].a != 0) { first = Math.Min(first, x); last = Math.Max(last, x); }
            // The text starts Measure dots before the right edge. Its last lit column is 48, so
            // column 49 stays blank as the gap.
            Assert.Equal(50 - DotFont.Measure("MAG 12"), first);
            Assert.Equal(50 - 2, last);                                      // the last glyph's right column
        }

        // A field this build lacks gives the safe value, never an error.
        [Fact]
        public void GameCompatMissingFieldGivesSafeValue()
        {
            Assert.Null(GameCompat.Find(typeof(FVRFireArmMagazine), "m_noSuchField"));
            int n;
            // A missing field returns false and sets the out value to 0 instead of throwing. A
            // null object is treated the same way.
            Assert.False(GameCompat.BeltRounds(new object(), out n));        // no NumRoundsOnBelt
            Assert.Equal(0, n);
            FVRBeltData belt = new FVRBeltData();
            belt.NumRoundsOnBelt = 50;
            Assert.True(GameCompat.BeltRounds(belt, out n));
            Assert.Equal(50, n);
            Assert.False(GameCompat.BeltRounds(null, out n));
            // Null inputs give neutral values: NaN for floats read by reflection, 0 fuel, no
            // system core and no node hits.
            Assert.True(float.IsNaN(GameCompat.ReadFloat(null, belt)));
            Assert.Equal(0f, GameCompat.StartingFuel(null));
            Assert.Null(GameCompat.SystemCore(null));
            Assert.True(float.IsNaN(GameCompat.CoreHealth(null)));
            Assert.False(GameCompat.NodeHits(null, out n));
            // HoldBreachless counts as sandbox, while a plain Hold does not.
            Assert.True(GameCompat.IsSandbox(TNH_Phase.HoldBreachless));
            Assert.False(GameCompat.IsSandbox(TNH_Phase.Hold));
        }
    }
}
