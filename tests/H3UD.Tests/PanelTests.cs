/*
 * Drives each HUD panel from scripted game state and checks what it draws. Each test builds a
 * player, places objects around the head by bearing and distance, loads the config and steps
 * frames so the data and panels catch up. It then reads the result back as dot colours at panel
 * coordinates, found text, or whole text lines. Tests that compare whole lines switch the font to
 * Vanilla first, through LoadVanilla or EditCfg. Game state lives in globals such as
 * GM.TNH_Manager and GM.CurrentPlayerBody, and the tests set them directly to start or end a run
 * or to remove the body.
 */
using System.Collections.Generic;
using System.IO;
using Dravirix.H3UD;
using FistVR;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // The panels, fed by the game world the player stands in.
    public class PanelTests : HudTest
    {
        /// <summary>
        /// Expected colours, compared with Same. In these tests Amber marks the heading, the hold
        /// marker and the ammo fill, and Green marks supply and a healthy gauge. Red marks
        /// encryption nodes and alarms.
        /// </summary>
        private static readonly Color32 Amber = new Color32(255, 176, 40, 255);
        private static readonly Color32 Green = new Color32(110, 236, 130, 255);
        private static readonly Color32 Red = new Color32(255, 74, 64, 255);
        /// <summary>
        /// Dim alternates with Red on low health. Dark is the colour of gauge and bar dots that are
        /// not filled.
        /// </summary>
        private static readonly Color32 Dim = new Color32(209, 144, 33, 255);
        private static readonly Color32 Dark = new Color32(87, 60, 14, 255);

        // The user's file before the first start: the game's own font.
        private void LoadVanilla()
        {
            // Writes the file before Load so the first start already reads the Vanilla font. The
            // section and key match the ones EditCfg changes later.
            File.WriteAllText(CfgPath, "[2 HUD]\nFont = Vanilla\n");
            Load();
        }

        /// <summary>
        /// Turns a compass bearing and a horizontal distance into world X and Z: X is
        /// sin(bearing)·dist and Z is cos(bearing)·dist, so 0° lies along +Z and 90° along +X. For
        /// example, a bearing of 90 at 10 m gives (10, y, 0). The y value is passed through as an
        /// absolute height.
        /// </summary>
        private static T At<T>(string name, float bearing, float dist, float y) where T : Component
        {
            float r = bearing * Mathf.Deg2Rad;
            return At<T>(name, new Vector3((float)System.Math.Sin(r) * dist, y, (float)System.Math.Cos(r) * dist));
        }

        /// <summary>
        /// Puts a fresh manager in the global slot the panels read, which starts a run. Setting
        /// GM.TNH_Manager back to null ends it again.
        /// </summary>
        private static TNH_Manager Run()
        {
            GM.TNH_Manager = new GameObject("TNH").AddComponent<TNH_Manager>();
            return GM.TNH_Manager;
        }

        /// <summary>
        /// Splits the panel's text at '\n', so a text of one line gives an array of one element.
        /// </summary>
        private static string[] LinesOf(PartId id)
        {
            return Lines(id).Split('\n');
        }

        // The colours a (maybe blinking) text is seen in over about a second; "none" when missing.
        private static string Seen(PartId id, string text)
        {
            // The SortedSet merges repeated samples and returns them in string order, which is why
            // expectations are written as, for example, the red key followed by "none". Sampling
            // takes 24 rounds of 5 frames, 120 frames in all.
            SortedSet<string> seen = new SortedSet<string>();
            Frames(20);                       // let the data and the panel catch up first
            for (int i = 0; i < 24; i++)
            {
                Frames(5);
                Color32 c;
                // A hidden panel or missing text counts as "none", so text that blinks yields both
                // its colour and "none".
                seen.Add(Shown(id) && Find(id, text, out c) ? Key(c) : "none");
            }
            return string.Join(" ", seen);
        }

        /// <summary>
        /// Leaves out alpha, so two samples that differ only in alpha count as one colour.
        /// </summary>
        private static string Key(Color32 c)
        {
            return c.r + "," + c.g + "," + c.b;
        }

        [Fact]
        public void CompassShowsHeadingTapeAndRunMarkers()
        {
            Player();
            // A yaw of 55 gives the heading 055. Each marker then sits at its absolute bearing
            // minus 55 on the tape.
            Body.Head.rotation = Quaternion.Euler(0f, 55f, 0f);
            TNH_Manager m = Run();
            m.CurHoldPoint = At<TNH_HoldPoint>("Hold", 85f, 30.4f, 1.1f);         // 0.95 m over the feet: level
            m.SupplyPoints.Add(At<TNH_SupplyPoint>("SupplyUp", 10f, 12.4f, 5.15f));
            m.SupplyPoints.Add(At<TNH_SupplyPoint>("SupplyDown", 235f, 40.4f, -3f)); // behind: off the tape
            // Index 9 must be skipped without an error. The text lines later show only the two
            // real supply points.
            m.m_activeSupplyPointIndicies.AddRange(new[] { 0, 1, 9 });           // 9: no such point
            m.CurHoldPoint.m_activeTargets.Add(At<TNH_EncryptionTarget>("Node", 65f, 8.2f, 1.7f));
            Load();
            Frames(30);

            // Tape: 480 dots over 150 degrees, heading 055 at column 240.
            Assert.True(Shows(PartId.Compass, "060") && Shows(PartId.Compass, "N") && Shows(PartId.Compass, "E"));
            // The tape holds 480 dots over 150 degrees, which is 3.2 dots a degree. Hold at 85° is
            // 30° to the right: 240 + 30·3.2 = 336. Supply at 10° is 45° to the left: 240 − 144 =
            // 96.
            Assert.True(Same(Amber, Dot(PartId.Compass, 240, 12)));
            Color32 c;
            Assert.True(Find(PartId.Compass, "H", out c) && Same(Amber, c));
            Assert.True(Find(PartId.Compass, "S", out c) && Same(Green, c));
            // Hold at +30 degrees (column 336): a level stroke.
            Assert.True(Same(Amber, Dot(PartId.Compass, 336, 11)) && !Same(Amber, Dot(PartId.Compass, 334, 11)));
            // Supply at -45 (column 96), 5 m up: an up arrow.
            Assert.True(Same(Green, Dot(PartId.Compass, 94, 11)) && !Same(Green, Dot(PartId.Compass, 94, 9)));
            // Node at +10 (column 272): a red diamond with a level stroke.
            Assert.True(Same(Red, Dot(PartId.Compass, 270, 4)) && Same(Red, Dot(PartId.Compass, 274, 4)));
            Assert.True(Same(Red, Dot(PartId.Compass, 272, 10)) && !Same(Red, Dot(PartId.Compass, 270, 10)));

            // Changing the font at runtime turns the same panel into text lines. That gives five:
            // heading, hold, two supplies and one node.
            EditCfg("2 HUD", "Font", "Vanilla");
            string[] lines = LinesOf(PartId.Compass);
            Assert.Equal(5, lines.Length);
            Assert.Equal("HDG 055 NE", lines[0]);
            // Distances 30.4, 12.4, 40.4 and 8.2 read 30, 12, 40 and 8. Bearings 85, 10, 235 and
            // 65 read E, N, SW and NE. The level hold gets no arrow, while the supplies 5.15 m
            // above and 3 m below get UP and DOWN.
            Assert.Equal("HOLD 30M E", lines[1]);
            Assert.Equal("SUPP 12M N UP", lines[2]);
            Assert.Equal("SUPP 40M SW DOWN", lines[3]);
            Assert.Equal("ENC 8M NE", lines[4]);
        }

        [Fact]
        public void StatusShowsHoldLineEncryptionAndWave()
        {
            Player();
            Body.Head.rotation = Quaternion.Euler(0f, 55f, 0f);
            TNH_Manager m = Run();
            m.Phase = TNH_Phase.Hold;
            for (int i = 0; i < 3; i++) m.HoldPoints.Add(At<TNH_HoldPoint>("Hold" + i, 85f, 30.4f + i * 50f, 0f));
            // The current index 1 of three hold points reads "HOLD 2/3". The hold point at index 1
            // lies 80.4 m away, which shows as "80M E".
            m.m_curHoldIndex = 1;
            TNH_HoldPoint h = m.CurHoldPoint = m.HoldPoints[1];
            h.m_isInHold = true;
            h.m_state = TNH_HoldPoint.HoldState.Hacking;
            // 75.4 s left reads "1:15" in the first line, with the part-second cut off.
            h.m_tickDownToFailure = 75.4f;
            h.m_phaseIndex = 1;
            h.m_maxPhases = 3;
            for (int i = 0; i < 3; i++)
            {
                TNH_EncryptionTarget t = At<TNH_EncryptionTarget>("Node" + i, 80f + i, 20f, 1f);
                t.Type = TNH_EncryptionType.Swarm;
                h.m_activeTargets.Add(t);
            }
            LoadVanilla();
            Frames(30);
            // Object.Destroy takes effect at the end of a frame, so the panel only sees the dead
            // entry in the following frames. One of three targets gone reads "2/3", and phase
            // index 1 of 3 reads "WAVE 2/3".
            Object.Destroy(h.m_activeTargets[1].gameObject);   // shot: the list keeps a dead entry
            Frames(30);
            Assert.Equal(new[] { "HOLD 2/3  HACK 1:15", "80M E", "ENC SWARM  2/3", "WAVE 2/3" }, LinesOf(PartId.Status));

            // With no manager the status panel falls back to the heading alone, without the
            // cardinal.
            GM.TNH_Manager = null;
            Frames(30);
            Assert.Equal("HDG 055", Lines(PartId.Status));
        }

        [Fact]
        public void ScoreShowsOnlyInARunWithSeparatorsAndMultiplier()
        {
            Player();
            LoadVanilla();
            Frames(30);
            // With no run in progress the score panel stays hidden.
            Assert.False(Shown(PartId.Score));

            TNH_Manager m = Run();
            m.m_level = 2;
            m.m_maxLevels = 5;
            m.m_numTokens = 12;
            // (15 x 12000 + 5 x 12) x 6; the third counter does not count, and counters past the
            // known ones are ignored.
            m.Nums = new int[20];
            // 15·12000 + 5·12 = 180,060, and ×6 = 1,080,360. Counter 19 lies past the weighted
            // ones and adds nothing.
            m.Nums[0] = 15; m.Nums[1] = 5; m.Nums[2] = 999; m.Nums[19] = 50;
            // These are the options in place when the test expects a multiplier of 6. The third
            // line shows m_level of m_maxLevels as given (2/5) and the token count as T12.
            GM.TNHOptions = new TNHFlags
            {
                TargetModeSetting = TNHSetting_TargetMode.AllTypes,
                AIDifficultyModifier = TNHModifier_AIDifficulty.Standard,
                RadarModeModifier = TNHModifier_RadarMode.Standard
            };
            Frames(30);
            Assert.True(Shown(PartId.Score));
            Assert.Equal(new[] { "SCORE", "1,080,360", "\u00D76  HOLD 2/5  T12" }, LinesOf(PartId.Score));
        }

        [Fact]
        public void AmmoShowsGunMagazineFillAndReserveThenNoWeapon()
        {
            Player();
            Rifle(12, 30, true).FChambers[0].m_round.RoundClass = FireArmRoundClass.Tracer;
            Slot(Magazine(20, 30, null));
            FVRQuickBeltSlot unlisted = new GameObject("Slot").AddComponent<FVRQuickBeltSlot>();
            // "RES 30  M2" counts this 10-round magazine along with the 20-round one in the listed
            // slot. So the reserve search finds slots under the body transform, not only slots in
            // its list.
            unlisted.transform.SetParent(Body.transform, false);   // on the body, not in its list
            unlisted.CurObject = Magazine(10, 30, null);
            FVRFireArmMagazine other = Magazine(30, 30, null);
            // Neither the 9 mm magazine nor the 9 mm belt adds to the reserve.
            other.RoundType = FireArmRoundType.a9mm;                // wrong calibre: no reserve
            Slot(other);
            FVRFireArmBeltSegment belt = new GameObject("Belt").AddComponent<FVRFireArmBeltSegment>();
            belt.RoundType = FireArmRoundType.a9mm;                 // a belt of the wrong calibre too
            belt.RoundList.Add(new FVRLoadedRound());
            Slot(belt);
            Load();
            Frames(30, 0.1f);

            Assert.True(Shows(PartId.Ammo, "Rifle"));
            Assert.True(Shows(PartId.Ammo, "TRACER"));             // the chambered round, next to fire
            Assert.True(Shows(PartId.Ammo, "MAG 12/30 +1"));
            Assert.True(Shows(PartId.Ammo, "RES 30  M2"));
            // 12 of 30: 24 of the 60 bar dots, amber.
            Assert.True(Same(Amber, Dot(PartId.Ammo, 127, 26)) && Same(Dark, Dot(PartId.Ammo, 128, 26)));

            // Emptying the right hand takes the weapon away, and the panel switches to its
            // no-weapon text.
            Right.CurrentInteractable = null;
            Frames(30);
            Assert.True(Shows(PartId.Ammo, "NO WEAPON") && Shows(PartId.Ammo, "IN HAND"));
        }

        [Fact]
        public void AmmoShowsHeldAmmoFitThenHeldItem()
        {
            Player();
            Rifle(12, 30, true);
            FVRFireArmMagazine mag = Magazine(20, 30, null);
            mag.LoadedRounds = new FVRLoadedRound[20];
            // Only the last slot of the 20 is set, and the panel shows AP, so that entry is the
            // one it reports.
            mag.LoadedRounds[19] = new FVRLoadedRound { LR_Class = FireArmRoundClass.AP };
            mag.name = "PMAG(Clone)";
            // The held magazine is nearer the eye than the gun, so it takes the panel. The
            // "(Clone)" suffix is dropped from its name.
            mag.transform.position = new Vector3(-0.1f, 1.5f, 0.2f);   // nearer the eye than the gun
            Left.CurrentInteractable = mag;
            LoadVanilla();
            Frames(30);
            // "LOADABLE" means the held magazine's format matches the rifle's magazine.
            Assert.Matches(@"^PMAG\n\S+ AP\nMAG 20/30\nLOADABLE$", Lines(PartId.Ammo));

            FVRFireArmClip clip = new GameObject("Clip").AddComponent<FVRFireArmClip>();
            clip.ObjectWrapper = new FVRObject { DisplayName = "Stripper" };
            clip.RoundType = FireArmRoundType.a556;
            clip.ClipType = FireArmClipType.Stripper5;               // the rifle takes no clip
            clip.m_numRounds = 5;
            clip.m_capacity = 10;
            clip.transform.position = mag.transform.position;
            Left.CurrentInteractable = clip;
            Frames(30);
            // The clip has no round class set, and its round line reads FMJ.
            Assert.Matches(@"^Stripper\n\S+ FMJ\nCLIP 5/10\nNOT LOADABLE$", Lines(PartId.Ammo));

            FVRPhysicalObject knife = new GameObject("Knife").AddComponent<FVRPhysicalObject>();
            knife.ObjectWrapper = new FVRObject
            {
                DisplayName = "Knife",
                Category = FVRObject.ObjectCategory.MeleeWeapon,
                TagMeleeStyle = FVRObject.OTagMeleeStyle.Edged,
                TagMeleeHandedness = FVRObject.OTagMeleeHandedness.OneHanded
            };
            knife.transform.position = mag.transform.position;
            Left.CurrentInteractable = knife;
            Frames(30);
            // The category and tags are shown split at capitals and upper-cased, so MeleeWeapon
            // becomes "MELEE WEAPON".
            Assert.Equal(new[] { "Knife", "MELEE WEAPON", "EDGED", "ONE HANDED" }, LinesOf(PartId.Ammo));
        }

        [Fact]
        public void AmmoShowsFuelPercentAndSpareCells()
        {
            Player();
            FlameThrower gun = new GameObject("Flamer").AddComponent<FlameThrower>();
            gun.transform.position = new Vector3(0.2f, 1.4f, 0.4f);
            gun.MagazineType = FireArmMagazineType.FuelCell;
            gun.Magazine = Cell(50f, gun);
            Right.CurrentInteractable = gun;
            Slot(Cell(100f, null));
            // Only the 100 cell counts as a spare, so the last line shows one spare, M1. A 50 cell
            // loaded reads 25% and a 100 spare reads 50%, so loaded and spare fuel use one scale.
            Slot(Cell(0f, null));                                    // empty: no spare
            FVRFireArmMagazine other = Cell(200f, null);
            other.MagazineType = FireArmMagazineType.AR15;           // another format: no spare
            Slot(other);
            LoadVanilla();
            Frames(30, 0.1f);
            string[] lines = LinesOf(PartId.Ammo);
            Assert.Equal("Flamer", lines[0]);
            Assert.Contains("FUEL 25%", lines);
            Assert.Equal("RES 50%  M1", lines[lines.Length - 1]);
        }

        [Fact]
        public void ReloadCueFollowsLowEmptyAndNoSpare()
        {
            Player();
            FVRFireArm gun = Rifle(5, 30, false);
            FVRFireArmMagazine spare = Magazine(20, 30, null);
            Slot(spare);
            Load();
            Frames(30, 0.1f);
            // 5 of 30 is low but not empty.
            Assert.Equal(Key(Amber), Seen(PartId.Reload, "RELOAD"));          // low: steady amber
            gun.Magazine.m_numRounds = 0;
            Assert.Equal(Key(Red) + " none", Seen(PartId.Reload, "RELOAD"));   // empty, spares: blinking
            spare.m_numRounds = 0;                                                      // an empty spare is no spare
            Assert.Equal(Key(Red) + " none", Seen(PartId.Reload, "NO AMMO"));

            // Refilling the magazine clears every cue, and the panel hides.
            gun.Magazine.m_numRounds = 30;
            Frames(30);
            Assert.False(Shown(PartId.Reload));
        }

        [Fact]
        public void HealthShowsValueGaugeLowBlinkAndNoBody()
        {
            Player();
            // Health above the maximum is clamped, so the text reads 100/100 and the gauge is
            // full.
            Body.Health = 130f;                                    // over the maximum: shown as full
            Load();
            Frames(30);
            Assert.True(Shows(PartId.Health, "HP") && Shows(PartId.Health, "100/100"));
            // The full gauge runs from column 4 to column 123, which is 120 dots.
            Assert.True(Same(Green, Dot(PartId.Health, 4, 15)) && Same(Green, Dot(PartId.Health, 123, 22)));

            Body.Health = 20f;
            // At low health the text blinks between Dim and Red instead of disappearing, so "none"
            // is never seen.
            Assert.Equal(Key(Dim) + " " + Key(Red), Seen(PartId.Health, "20/100"));
            // 20% of the 120-dot gauge, red.
            Assert.True(Same(Red, Dot(PartId.Health, 27, 15)) && Same(Dark, Dot(PartId.Health, 28, 15)));

            // Without a player body the value is replaced by "--".
            GM.CurrentPlayerBody = null;
            Frames(30);
            Assert.True(Shows(PartId.Health, "HP --"));
        }
    }
}
