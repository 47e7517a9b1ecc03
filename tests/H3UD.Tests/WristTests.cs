/*
 * Each test writes or keeps the config, sets up a player and sometimes a rifle or sosig, loads the
 * plug-in and presses wrist buttons by label. It then checks the button text, the saved config
 * value, the log and the rig's live state. The helpers at the end read config floats, a panel's
 * mesh and text visibility, and build a sosig whose link damage produces hit marks.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Dravirix.H3UD;
using FistVR;
using Sodalite.Api;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // The wrist-menu buttons.
    public class WristTests : HudTest
    {
        [Fact]
        public void HudButtonHidesRigAndMarksAndEndsAdjustMode()
        {
            Player();
            Rifle(12, 30, true);
            Sosig s = LoadWithTwoMarks();
            // Adjust mode is entered first so the HUD button can be seen to leave it and relabel
            // the Adjust button.
            Click("Adjust panels");                 // switched off while adjusting
            Click("HUD");
            Assert.Equal("HUD: OFF", Button("HUD").Text);
            Assert.Equal("false", CfgValue("1 General", "Enabled"));
            Assert.False(HudRig.Instance.gameObject.activeSelf);
            Assert.Empty(Marks());
            Assert.False(HudRig.Instance.Editing);
            Assert.Equal("Adjust panels", Button("Adjust").Text);
            Assert.Contains("HUD hidden from the wrist menu", Log);

            Click("HUD");
            // Thirty frames give the panels time to be refilled before the ammo text is checked.
            Frames(30);
            Assert.Equal("HUD: ON", Button("HUD").Text);
            Assert.Equal("true", CfgValue("1 General", "Enabled"));
            Assert.True(Shown(PartId.Ammo) && Shows(PartId.Ammo, "MAG 12/30 +1"));
            Assert.Contains("HUD shown from the wrist menu", Log);
        }

        [Fact]
        public void HorizonLockButtonLevelsTheRig()
        {
            // LagMs = 0 makes the rig follow the head at once, so three frames are enough before
            // its facing is checked.
            File.WriteAllText(CfgPath, "[2 HUD]\nLagMs = 0\n");
            Player();
            // Yaw 90 faces +x and pitch 30 tilts down, so a level rig would face exactly
            // Vector3.right.
            Body.Head.rotation = Quaternion.Euler(30f, 90f, 0f);   // east, 30 degrees down
            Load();
            // The HUD is switched off first so horizon lock is toggled while hidden and only seen
            // once the HUD comes back at 108.
            Click("HUD");                           // pressed while the HUD is off
            Click("Horizon lock");
            Assert.Equal("Horizon lock: ON", Button("Horizon lock").Text);
            Assert.Equal("true", CfgValue("2 HUD", "HorizonLock"));
            Assert.Contains("horizon lock on from the wrist menu", Log);
            Click("HUD");
            Frames(3);
            Assert.True((HudRig.Instance.transform.forward - Vector3.right).magnitude < 0.001f);

            Click("Horizon lock");
            Frames(3);
            Assert.Equal("Horizon lock: OFF", Button("Horizon lock").Text);
            Assert.Equal("false", CfgValue("2 HUD", "HorizonLock"));
            // Unlocked, the rig takes the head's full facing again, pitch included.
            Assert.True((HudRig.Instance.transform.forward - Body.Head.forward).magnitude < 0.001f);
        }

        [Fact]
        public void SizeDistPitchCurveButtonsStepClampAndSave()
        {
            // Defaults are Distance 0.7 and DotSize 0.0014. Two Dist + presses give 0.74 and one
            // Size + gives 0.0015. A single Pitch - from 120 still saves 90, and one Curve - from
            // 0.2 turns the curve off.
            File.WriteAllText(CfgPath, "[2 HUD]\nLagMs = 0\nPitch = 120\nCurveRadius = 0.2\n");  // Pitch past the buttons' 90
            Player();
            Load();
            Click("Dist +");
            Click("Dist +");
            Click("Size +");
            Click("Pitch -");
            // The Ammo panel is curved here, so its mesh has 34 vertices rather than a flat quad's
            // 4.
            Vector3[] v = Quad(PartId.Ammo).vertices;                // curved strip, 172 dots of 1.5 mm
            Assert.Equal(34, v.Length);
            // The x span of the vertices is 172 × 0.0015 = 0.258 m, to four places.
            Assert.Equal(172 * 0.0015f, v.Max(p => p.x) - v.Min(p => p.x), 4);
            Click("Curve -");
            Frames(3);
            Assert.Equal(4, Quad(PartId.Ammo).vertices.Length);      // flat quad
            Assert.Equal("Dist + 74cm", Button("Dist +").Text);
            Assert.Equal("Pitch + 90d", Button("Pitch +").Text);
            Assert.Equal("Curve + off", Button("Curve +").Text);
            Assert.Equal(0.74f, Float("2 HUD", "Distance"), 4);
            Assert.Equal(0.0015f, Float("2 HUD", "DotSize"), 6);
            Assert.Equal("90", CfgValue("2 HUD", "Pitch"));
            Assert.Equal("0", CfgValue("2 HUD", "CurveRadius"));
            Assert.Contains("CurveRadius = off (flat)", Log);
            // The rig's z position follows the new 0.74 m distance.
            Assert.Equal(0.74f, HudRig.Instance.transform.position.z, 4);
            // A forward y of -1 means the rig faces straight down, the 90 degree pitch.
            Assert.Equal(-1f, HudRig.Instance.transform.forward.y, 3);   // pitched 90 down
        }

        [Fact]
        public void PanelButtonsSwitchEachPanel()
        {
            // Titles and sections are listed in PartId order, 0 to 6, because the check loop casts
            // i to PartId; Grenades uses section 14.
            string[] titles = { "Compass", "Status", "Score", "Ammo", "Health", "Reload", "Grenades" };
            string[] sections = { "6 Compass Panel", "7 Status Panel", "8 Score Panel", "9 Ammo Panel", "10 Health Panel", "11 Reload Panel", "14 Grenades Panel" };
            Player();
            Rifle(12, 30, true);
            Load();
            Frames(30);
            Assert.True(Shown(PartId.Compass) && Shown(PartId.Ammo) && Shown(PartId.Health));
            // Take(7) skips the Hitmarkers and Reset layout buttons, and splitting at ':' drops
            // the ON or OFF state.
            Assert.Equal(titles, WristMenuAPI.Sections.Single(p => p.Name == "H3UD Panels").Buttons.Take(7).Select(b => b.Text.Split(':')[0]));
            foreach (string t in titles) Click(t);
            Frames(3);
            for (int i = 0; i < 7; i++)
            {
                Assert.Equal(titles[i] + ": OFF", Button(titles[i]).Text);
                Assert.Equal("false", CfgValue(sections[i], "Enabled"));
                Assert.False(Shown((PartId)i));
            }
            Assert.Contains("Ammo panel off", Log);

            Click("Adjust panels");                 // adjust mode still shows a panel that is off
            Assert.True(Shown(PartId.Ammo));
            Click("Finish adjust");
            Assert.False(Shown(PartId.Ammo));
            Click("Ammo");
            Frames(30);
            Assert.Equal("Ammo: ON", Button("Ammo").Text);
            Assert.Equal("true", CfgValue("9 Ammo Panel", "Enabled"));
            Assert.True(Shown(PartId.Ammo) && Shows(PartId.Ammo, "MAG 12/30 +1"));
            // Only Ammo was switched back on, so Health stays hidden.
            Assert.False(Shown(PartId.Health));
        }

        [Fact]
        public void HitmarkersButtonClearsLiveMarks()
        {
            Player();
            Sosig s = LoadWithTwoMarks();
            Click("Hitmarkers");
            Assert.Empty(Marks());
            Assert.Equal("Hitmarkers: OFF", Button("Hitmarkers").Text);
            Assert.Equal("false", CfgValue("12 Hitmarkers", "Show"));
            Assert.Contains("hit markers off from the wrist menu", Log);
            // Lowering a link's integrity counts as a hit.
            s.Links[0].m_integrity = 0.2f;          // a hit while off draws nothing
            Frames(3);
            Assert.Empty(Marks());
            Click("Hitmarkers");
            Assert.Equal("Hitmarkers: ON", Button("Hitmarkers").Text);
            Assert.Equal("true", CfgValue("12 Hitmarkers", "Show"));
            Frames(10, 0.1f);                       // any mark runs out before the next test
        }

        [Fact]
        public void ResetLayoutRestoresShippedLayoutAndKeepsLook()
        {
            string[] sections = { "6 Compass Panel", "7 Status Panel", "8 Score Panel", "9 Ammo Panel", "10 Health Panel", "11 Reload Panel", "14 Grenades Panel" };
            // These are the shipped offsets and sizes per panel, in the order of sections; Status
            // is 0.20 and 28 high, matching the defaults checked at start.
            float[] x = { 0f, 0f, -0.37f, 0.36f, -0.37f, 0f, 0f };
            float[] y = { 0.26f, 0.20f, -0.26f, -0.285f, -0.30f, -0.15f, 0.02f };
            int[] w = { 480, 210, 132, 172, 132, 138, 240 };
            int[] h = { 40, 28, 24, 46, 26, 16, 160 };
            // Every look value differs from its default, and every panel gets offset 0.5, 0.5, 0.1
            // and size 100 by 20, with only Ammo disabled.
            string cfg = "[2 HUD]\nDistance = 1.2\nDotSize = 0.002\nYaw = 10\nPitch = 5\nRoll = 3\nCurveRadius = 3\nLift = 0.2\nLagMs = 300\nTextColor = 00FF00\n";
            foreach (string sec in sections)
                cfg += "\n[" + sec + "]\nEnabled = " + (sec == "9 Ammo Panel" ? "false" : "true") + "\nOffsetX = 0.5\nOffsetY = 0.5\nOffsetZ = 0.1\nWidthDots = 100\nHeightDots = 20\n";
            File.WriteAllText(CfgPath, cfg);
            Player();
            Load();
            Click("Adjust panels");                 // reset pressed while adjusting
            Click("Reset layout");
            Frames(3);
            Assert.Contains("layout reset to the shipped defaults", Log);
            Assert.False(HudRig.Instance.Editing);
            for (int i = 0; i < 7; i++)
            {
                Assert.Equal(x[i], Float(sections[i], "OffsetX"), 4);
                Assert.Equal(y[i], Float(sections[i], "OffsetY"), 4);
                Assert.Equal("0", CfgValue(sections[i], "OffsetZ"));
                Assert.Equal(w[i].ToString(), CfgValue(sections[i], "WidthDots"));
                Assert.Equal(h[i].ToString(), CfgValue(sections[i], "HeightDots"));
                // Reset leaves each Enabled flag alone, so Ammo (index 3) stays off.
                Assert.Equal(i == 3 ? "false" : "true", CfgValue(sections[i], "Enabled"));
            }
            // Distance, size, yaw, pitch, roll and curve go back to their defaults, while Lift,
            // LagMs and TextColor keep the file's 0.2, 300 and 00FF00.
            Assert.Equal("0.7|0.0014|0|0|0|0.9", string.Join("|", new[] { "Distance", "DotSize", "Yaw", "Pitch", "Roll", "CurveRadius" }.Select(k => CfgValue("2 HUD", k))));
            Assert.Equal("0.2|300|00FF00", string.Join("|", new[] { "Lift", "LagMs", "TextColor" }.Select(k => CfgValue("2 HUD", k))));
            // The live Status part is rebuilt as well, not only the config.
            Assert.Equal(28, Part(PartId.Status).HeightDots);
            Assert.Equal(0.20f, Part(PartId.Status).transform.localPosition.y, 4);
        }

        [Fact]
        public void FontButtonSwitchesBetweenDotsAndTextLines()
        {
            // Since "Comic" is read as Dots, the first Font press moves to Vanilla.
            File.WriteAllText(CfgPath, "[2 HUD]\nFont = Comic\n");     // not a font mode: stays Dots
            Player();
            Rifle(12, 30, true);
            Load();
            Frames(30);
            Assert.True(Shows(PartId.Ammo, "MAG 12/30 +1"));
            Click("Font");
            Frames(30);
            Assert.Equal("Vanilla", CfgValue("2 HUD", "Font"));
            Assert.Contains("font mode: Vanilla", Log);
            // In Vanilla the panel content is held as text lines and the dot display no longer
            // shows it.
            Assert.Contains("MAG 12/30 +1", Lines(PartId.Ammo));
            Assert.Contains("100/100", Lines(PartId.Health));
            Assert.True(TextShown(PartId.Ammo));
            Assert.False(Shows(PartId.Ammo, "MAG 12/30 +1"));
            Click("Font");
            Frames(30);
            Assert.Equal("Dots", CfgValue("2 HUD", "Font"));
            Assert.Contains("font mode: Dots", Log);
            Assert.False(TextShown(PartId.Ammo));
            Assert.True(Shows(PartId.Ammo, "MAG 12/30 +1"));
        }

        // ---- private helpers ----

        private float Float(string section, string key)
        {
            // Invariant culture makes "0.74" parse the same on machines whose locale uses a comma
            // decimal.
            return float.Parse(CfgValue(section, key), CultureInfo.InvariantCulture);
        }

        private static Mesh Quad(PartId id)
        {
            // Inactive children are included, and the first MeshFilter found supplies the panel's
            // mesh.
            return Part(id).GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh;
        }

        private static bool TextShown(PartId id)
        {
            // The text renderer's enabled flag tells whether the panel is drawn as text.
            return Part(id).GetComponentsInChildren<TextMesh>(true)[0].GetComponent<MeshRenderer>().enabled;
        }

        // Loads the plug-in beside a sosig, then damages both its links: two marks are on show.
        private Sosig LoadWithTwoMarks()
        {
            // Links at x 0 and 1 give two separate targets.
            Sosig s = Sosig(0f, 1f);
            Load();
            Frames(30, 0.1f);
            // Half and zero integrity are two hits, so one frame later two marks show.
            s.Links[0].m_integrity = 0.5f;
            s.Links[1].m_integrity = 0f;
            Frames(1);
            Assert.Equal(2, Marks().Count);
            return s;
        }

        // A sosig 5 m ahead with one link at each x.
        private static Sosig Sosig(params float[] xs)
        {
            Sosig s = new GameObject("Sosig").AddComponent<Sosig>();
            foreach (float x in xs)
            {
                SosigLink link = At<SosigLink>("Link", new Vector3(x, 1.5f, 5f));
                // Passing true to SetParent keeps the world position given by At.
                link.transform.SetParent(s.transform, true);
                // Links are added in the order of xs, so Links[0] is the one at the first x.
                s.Links.Add(link);
            }
            return s;
        }
    }
}
