/*
 * Loads the plug-in before any player body exists and checks that the first thirty frames write
 * nothing to standard error. It then adds a player and a loaded rifle and checks the log, the
 * config file written at its defaults, the rig's panels and the labels on both wrist menu pages.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dravirix.H3UD;
using Sodalite.Api;
using Xunit;

namespace H3UD.Tests
{
    // The loader adds the plug-in.
    public class StartTests : HudTest
    {
        [Fact]
        public void StartWritesDefaultsBuildsRigAndWristPages()
        {
            // no player body yet: the rig waits for a head, with no error from the frame loop
            TextWriter stdErr = Console.Error;
            // Console.Error is sent to a StringWriter so that any error text from loading or the
            // frame loop is captured; the finally block puts the real stream back even if Load
            // throws.
            StringWriter err = new StringWriter();
            Console.SetError(err);
            try { Load(); Frames(30); }
            finally { Console.SetError(stdErr); }
            Assert.Equal("", err.ToString());
            Player();
            Rifle(12, 30, true);
            Frames(30);
            Assert.Contains("H3UD ready.", Log);
            Assert.Contains("wrist menu pages installed: H3UD + H3UD Panels", Log);

            // every entry written at its default, in the sixteen sections
            MatchCollection entries = Regex.Matches(Cfg, @"# Default value: (.*)\r?\n(?:# Accept.*\r?\n)?(\w+) = (.*)\r?\n");
            // Each match is a "# Default value:" line, an optional "# Accept" line, then "key =
            // value"; group 1 is the default, group 2 the key and group 3 the written value.
            Assert.Equal(88, entries.Count);
            // The key is passed as the failure message, so a mismatch names the entry.
            foreach (Match m in entries) Assert.True(m.Groups[1].Value == m.Groups[3].Value, m.Groups[2].Value);
            // The section names are sorted as strings, so "10 Health Panel" comes before "2 HUD":
            // the leading characters compare as "1" < "2".
            string[] sections = Regex.Matches(Cfg, @"^\[(.*)\]", RegexOptions.Multiline).Select(m => m.Groups[1].Value).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "1 General", "10 Health Panel", "11 Reload Panel", "12 Hitmarkers", "13 Vanilla",
                "14 Grenades Panel", "15 Grenade Alert", "16 Performance", "2 HUD", "3 Compass", "4 Ammo", "5 Health",
                "6 Compass Panel", "7 Status Panel", "8 Score Panel", "9 Ammo Panel" }, sections);
            Assert.Equal("0.7", CfgValue("2 HUD", "Distance"));
            Assert.Equal("120", CfgValue("2 HUD", "LagMs"));
            Assert.Equal("0.2", CfgValue("7 Status Panel", "OffsetY"));
            Assert.Equal("28", CfgValue("7 Status Panel", "HeightDots"));

            // the rig with its seven panels, shown once the player is there
            Assert.True(HudRig.Instance.gameObject.activeSelf);
            // Steps through each PartId from Compass up to, but not including, Count.
            for (PartId id = PartId.Compass; id < PartId.Count; id++) Assert.NotNull(Part(id));
            Assert.True(Shows(PartId.Ammo, "MAG 12/30 +1"));

            Assert.Equal(new[] { "H3UD", "H3UD Panels" }, WristMenuAPI.Sections.Select(s => s.Name));
            // Joining the labels with "|" checks their text and order in one comparison; "70cm"
            // and "0.9m" match the Distance default of 0.7 and the curve default.
            Assert.Equal("HUD: ON|Horizon lock: OFF|Adjust panels|Size -|Size + 1.4mm|Dist -|Dist + 70cm|Pitch -|Pitch + 0d|Curve -|Curve + 0.9m|Font",
                string.Join("|", WristMenuAPI.Sections[0].Buttons.Select(b => b.Text)));
            Assert.Equal("Compass: ON|Status: ON|Score: ON|Ammo: ON|Health: ON|Reload: ON|Grenades: ON|Hitmarkers: ON|Reset layout",
                string.Join("|", WristMenuAPI.Sections[1].Buttons.Select(b => b.Text)));
        }
    }
}
