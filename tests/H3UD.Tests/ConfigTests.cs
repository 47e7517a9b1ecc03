/*
 * Checks live config reloading. Each test sets up the needed world objects, loads the plug-in and
 * runs frames, then changes one entry at a time through EditCfg. EditCfg rewrites the file, dates
 * it ten seconds ahead and runs 4 s of frames, so each edit should be picked up before the next
 * assertion. Results are read from the rig's transform, panel textures and materials, wrist-menu
 * captions, game objects and the captured log.
 */
using System.Text.RegularExpressions;
using Dravirix.H3UD;
using FistVR;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // Settings the user changes by editing the config file while the game runs.
    public class ConfigTests : HudTest
    {
        /// <summary>
        /// The colour a parse-failed colour entry is expected to fall back to. It is compared
        /// against the "RIFLE" caption after AccentColor is given a non-hex value.
        /// </summary>
        private static readonly Color32 Default = new Color32(255, 176, 40, 255);

        /// <summary>
        /// Counts the non-overlapping occurrences of the literal text in the captured log. Escaping
        /// keeps characters such as '+' or '.' from acting as regex syntax.
        /// </summary>
        private int Count(string text) { return Regex.Matches(Log, Regex.Escape(text)).Count; }

        // An edited file is reloaded; values reach the rig, the panels and the captions.
        [Fact]
        public void EditedFileIsReloadedClampedAndApplied()
        {
            Player();
            Rifle(12, 30, true);
            Load();
            Frames(30);
            Assert.True(Shown(PartId.Ammo));
            EditCfg("2 HUD", "Distance", "9");             // out of range: clamped to 3 m
            EditCfg("9 Ammo Panel", "Enabled", "false");
            // The expected count of 2 means one reload message for each EditCfg call and none from
            // the first load.
            Assert.Equal(2, Count("config file changed, reloaded"));
            // The caption shows the clamped distance in centimetres: 3 m becomes 300cm.
            Assert.Equal("Dist + 300cm", Button("Dist +").Text);
            Assert.Equal("Ammo: OFF", Button("Ammo").Text);
            Vector3 rig = HudRig.Instance.transform.position;
            // The player's head is at (0, 1.7, 0) facing +Z, so a 3 m distance puts the rig at z =
            // 3 at head height; up to 1 cm of error is allowed.
            Assert.True(Vector3.Distance(rig, new Vector3(0f, 1.7f, 3f)) < 0.01f, rig.ToString());
            Assert.False(Shown(PartId.Ammo));
            // Turning one panel off leaves the other panels shown.
            Assert.True(Shown(PartId.Health));
        }

        // Colours, plate, font and depth mode follow the file; a bad hex keeps the default.
        [Fact]
        public void LookSettingsColourDotsPlateFontAndMaterial()
        {
            Player();
            Rifle(12, 30, true);
            Load();
            Frames(30);
            // The first MeshFilter under the Ammo panel, inactive ones included, is the quad that
            // carries the panel's dot texture and material.
            MeshRenderer quad = Part(PartId.Ammo).GetComponentsInChildren<MeshFilter>(true)[0].GetComponent<MeshRenderer>();
            // With AlwaysOnTop at its default, the quad uses the HudOverlay shader at queue 3010.
            // Later, setting the entry to false is expected to give Unlit/Transparent at 2450.
            Assert.Equal(3010, quad.sharedMaterial.renderQueue);
            Assert.Equal("HudOverlay", quad.sharedMaterial.shader.name);
            EditCfg("2 HUD", "TextColor", "00FF00");
            EditCfg("2 HUD", "AccentColor", "#GG0000");     // not hex: the entry's default
            EditCfg("2 HUD", "BackgroundColor", "0000FF");
            EditCfg("2 HUD", "PlateAlpha", "1");
            EditCfg("2 HUD", "AlwaysOnTop", "false");
            Color32 c;
            // Find matches the caption glyph by glyph and also returns the single colour it was
            // drawn in.
            Assert.True(Find(PartId.Ammo, "MAG 12/30 +1", out c));
            Assert.True(Same(new Color32(0, 255, 0, 255), c));
            Assert.True(Find(PartId.Ammo, "RIFLE", out c));
            Assert.True(Same(Default, c));
            // Dot (2, 2) is plate background rather than text, so with PlateAlpha 1 it is the
            // configured blue at full alpha.
            Assert.True(Same(new Color32(0, 0, 255, 255), Dot(PartId.Ammo, 2, 2)));
            Assert.Equal(2450, quad.sharedMaterial.renderQueue);
            Assert.Equal("Unlit/Transparent", quad.sharedMaterial.shader.name);

            EditCfg("2 HUD", "Font", "Vanilla");
            EditCfg("2 HUD", "VanillaFontSize", "0.004");
            Assert.Contains("MAG 12/30 +1", Lines(PartId.Ammo));
            Assert.Contains("HP", Lines(PartId.Health));
            // Once Font is Vanilla, a TextMesh draws the lines. Its renderer must be enabled and
            // its characterSize must match the configured 0.004.
            TextMesh text = Part(PartId.Ammo).GetComponentsInChildren<TextMesh>(true)[0];
            Assert.True(text.GetComponent<MeshRenderer>().enabled);
            Assert.Equal(0.004f, text.characterSize, 5);
        }

        // The game's own health bar follows 13 Vanilla ShowHealthBar, once a body exists.
        [Fact]
        public void ShowHealthBarSwitchesTheBodysBar()
        {
            Load();
            Frames(10);                                     // no player body yet
            Player();
            Frames(10);                                     // a body without a bar
            Body.HealthBar = new GameObject("HealthBar");
            Frames(5);
            Assert.False(Body.HealthBar.activeSelf);        // off by default
            EditCfg("13 Vanilla", "ShowHealthBar", "true");
            Assert.True(Body.HealthBar.activeSelf);
            EditCfg("13 Vanilla", "ShowHealthBar", "false");
            Assert.False(Body.HealthBar.activeSelf);
            // Frames that run with no body, and then with a body that has no bar, must not log a
            // toggle failure.
            Assert.DoesNotContain("health bar toggle failed", Log);
        }

        // Diagnostics writes one "perf 5s:" line at most every 5 s.
        [Fact]
        public void DiagnosticsLogsOnePerfLineEveryFiveSeconds()
        {
            Player();
            // Two lit pinned grenades give the pinned scan a fixed item count to report: items=2
            // below.
            for (int i = 0; i < 2; i++)
            {
                PinnedGrenade g = new GameObject("Grenade").AddComponent<PinnedGrenade>();
                g.transform.position = new Vector3(i, 0f, 5f);
                g.m_isLit = true;
            }
            Load();
            Frames(60, 0.1f);
            Assert.Equal(0, Count("perf 5s:"));             // off by default
            EditCfg("16 Performance", "Diagnostics", "true");
            // Only log text written after Diagnostics is switched on is inspected. The six seconds
            // run before that must stay silent.
            int mark = Log.Length;
            Frames(210, 0.1f);                              // 21 s
            string window = Log.Substring(mark);
            // 210 frames of 0.1 s make 21 s, which holds four or five 5-second windows depending
            // on where the timer starts.
            Assert.InRange(Regex.Matches(window, "perf 5s:").Count, 4, 5);
            // The average is printed with two decimals, and items=2 matches the two grenades
            // placed earlier.
            Assert.Matches(@"perf 5s:.* pinned-scan runs=\d+ avg=\d+\.\d\dms items=2", window);
        }

        // DebugHeights logs the run's heights every 30 s and the held gun's shape, next round
        // and fuel sweep.
        [Fact]
        public void DebugHeightsLogsHeightsWeaponShapeNextRoundAndFuel()
        {
            Player();
            TNH_Manager m = new GameObject("TNH").AddComponent<TNH_Manager>();
            m.Phase = TNH_Phase.Take;
            m.CurHoldPoint = new GameObject("Hold").AddComponent<TNH_HoldPoint>();
            m.CurHoldPoint.transform.position = new Vector3(0f, 4f, 30f);
            m.HoldPoints.Add(m.CurHoldPoint);
            TNH_SupplyPoint sp = new GameObject("Supply").AddComponent<TNH_SupplyPoint>();
            sp.transform.position = new Vector3(20f, 0f, 0f);
            m.SupplyPoints.Add(sp);
            m.m_activeSupplyPointIndicies.Add(0);
            // The manager sits in the Take phase with a hold point 4 m up and one active supply
            // point on the ground. These give the expected holdFloor=4.00 and suppFloor=0.00.
            GM.TNH_Manager = m;

            // A double: the first barrel entry missing, the second loaded with buckshot and cocked.
            BreakActionWeapon gun = new GameObject("Double").AddComponent<BreakActionWeapon>();
            gun.RoundType = FireArmRoundType.a12g;
            FVRFireArmChamber ch = new GameObject("Chamber").AddComponent<FVRFireArmChamber>();
            ch.transform.SetParent(gun.transform, false);
            ch.m_round = new GameObject("Shell").AddComponent<FVRFireArmRound>();
            ch.m_round.RoundType = FireArmRoundType.a12g;
            ch.m_round.RoundClass = FireArmRoundClass.Buckshot;
            ch.IsFull = true;
            gun.FChambers.Add(ch);
            BreakActionWeapon.BreakActionBarrel loaded = new BreakActionWeapon.BreakActionBarrel();
            loaded.Chamber = ch;
            loaded.m_isHammerCocked = true;
            gun.Barrels = new BreakActionWeapon.BreakActionBarrel[] { null, loaded };
            Right.CurrentInteractable = gun;

            Load();
            Frames(30);
            Assert.Equal(0, Count("weapon shape:"));        // off by default
            EditCfg("3 Compass", "DebugHeights", "true");
            // The null first barrel is reported as b0=?. The loaded barrel reads L, then the
            // upper-cased round class, then +cocked. chambers=1 counts FChambers, which has one
            // entry, not the barrels.
            Assert.Contains("weapon shape: class=BreakActionWeapon chambers=1 barrels=2 cylinder=False fireAll=False cur=0 b0=? b1=L:BUCKSHOT+cocked", Log);
            Assert.Contains("next round: barrel 1 class Buckshot", Log);
            // eye=1.70 is the head height set up by Player().
            Assert.Matches(@"tnh heights: eye=1\.70 feet=[-\d.]+ hits=0/0 .*holdFloor=4\.00 .*suppFloor=0\.00", Log);

            // A flamethrower with a quarter tank, and a spare cell on the belt.
            FlameThrower flamer = new GameObject("Flamer").AddComponent<FlameThrower>();
            flamer.MagazineType = FireArmMagazineType.FuelCell;
            flamer.Magazine = Cell(50f, flamer);
            // The spare cell is full (200 of a 200 tank) and sits in the single quickbelt slot.
            // The flamer's own cell holds only 50.
            Slot(Cell(200f, null));
            Right.CurrentInteractable = flamer;
            Frames(300, 0.1f);
            Assert.Contains("weapon shape: class=FlameThrower", Log);
            // The reserve figure comes from the belt cell alone: 200/200 gives RES 100%.
            Assert.Matches(@"fuel sweep: weaponMagType=FuelCell listedSlots=1 liveSlots=1 withCell=1 .*fuel=200/200 .*=> RES 100%", Log);
            // Heights are logged once when DebugHeights is enabled. The 4 s inside EditCfg plus 30
            // s here allow exactly one more line.
            Assert.Equal(2, Count("tnh heights:"));
        }
    }
}
