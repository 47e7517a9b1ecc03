using System.IO;
using System.Linq;
using Dravirix.H3UD;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // Adjust panels by hand, and the 5 mm snap it rests on.
    public class AdjustTests : HudTest
    {
        private const float D = 0.0014f;        // metres per dot (DotSize)

        [Fact]
        public void HandDragsAndResizesPanelsAndFinishSavesTheLayout()
        {
            File.WriteAllText(CfgPath, "[2 HUD]\nLagMs = 0\nCurveRadius = 0\nAdjustGain = 1\n");
            Player();
            Load();
            Frames(10);
            Assert.False(Shown(PartId.Score));          // no run: hidden
            Click("Adjust panels");
            Frames(10);
            Assert.Equal("Finish adjust", Button("Finish").Text);
            Assert.True(Shown(PartId.Score) && Shown(PartId.Grenades));
            Assert.True(Shows(PartId.Compass, "X 0.000  Y 0.260  480x40"));
            Assert.True(Shows(PartId.Ammo, "MOVE"));

            // the Ammo panel (X 0.36, Y -0.285, 172x46): its MOVE box at dot (20, 38)
            Vector3 grab = new Vector3(0.36f + (20 - 86) * D, -0.285f + (23 - 38) * D, 0f);
            Right.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);   // pointing at the sky
            Right.Input.TriggerPressed = true;
            Frames(3);
            Aim(grab);                                  // trigger held as the pointer slides onto the panel
            Frames(3);
            Aim(grab + new Vector3(0.05f, 0.05f, 0f));
            Frames(3);
            Assert.DoesNotContain("dragging", Log);
            Assert.Equal(0.36f, Part(PartId.Ammo).transform.localPosition.x, 4);
            LineRenderer[] lines = HudRig.Instance.GetComponentsInChildren<LineRenderer>(true).OrderBy(l => l.name).ToArray();
            Assert.True(lines[0].enabled && lines[1].enabled);
            Assert.Equal(0.55f, (lines[1].GetPosition(1) - lines[1].GetPosition(0)).magnitude, 3);   // left hand: idle line

            // a fresh press on MOVE drags the panel, snapped to 5 mm
            Right.Input.TriggerPressed = false;
            Aim(grab);
            Frames(1);
            Assert.True((lines[0].GetPosition(1) - HudRig.Instance.transform.TransformPoint(grab + new Vector3(0f, 0f, 0.0018f))).magnitude < 0.001f);
            Frames(10);
            Assert.True(Same(new Color32(255, 236, 140, 255), Dot(PartId.Ammo, 0, 0)));   // hovered: the outline turns amber
            Right.Input.TriggerPressed = true;
            Frames(1);
            Assert.Contains("dragging Ammo on position", Log);
            Aim(grab + new Vector3(0.0124f, 0.031f, 0f));
            Frames(3);
            Right.Input.TriggerPressed = false;
            Frames(1);
            Assert.Contains("placed Ammo at X 0.370  Y -0.255", Log);
            Assert.Equal(-0.255f, Part(PartId.Ammo).transform.localPosition.y, 4);

            // at gain 1 an edge follows the hand one to one, and stays while the hand holds still:
            // the W band 3 dots right gives 178, the H band 2 dots up gives 50
            Drag(new Vector3(0.37f + (165 - 86) * D, -0.255f, 0f), new Vector3(3 * D, 0f, 0f));
            Assert.Equal(178, Part(PartId.Ammo).WidthDots);
            Drag(new Vector3(0.37f, -0.255f + (23 - 5) * D, 0f), new Vector3(0f, 2 * D, 0f));
            Assert.Equal(50, Part(PartId.Ammo).HeightDots);
            Assert.Contains("dragging Ammo on width", Log);
            Assert.Contains("dragging Ammo on height", Log);

            Click("Finish adjust");
            Assert.Equal("0.37", CfgValue("9 Ammo Panel", "OffsetX"));
            Assert.Equal("-0.255", CfgValue("9 Ammo Panel", "OffsetY"));
            Assert.Equal("178", CfgValue("9 Ammo Panel", "WidthDots"));
            Assert.Equal("50", CfgValue("9 Ammo Panel", "HeightDots"));
            Assert.Equal("0.26", CfgValue("6 Compass Panel", "OffsetY"));
            Assert.Contains("layout saved:", Log);
            Assert.Contains("Ammo: X 0.370  Y -0.255  178x50", Log);
            Assert.Equal("Adjust panels", Button("Adjust").Text);
            Assert.False(Shown(PartId.Score));
        }

        [Fact]
        public void SnapRoundsToTheNearestFiveMillimetres()
        {
            Assert.Equal(0.010f, HudRig.Snap(0.0124f), 6);
            Assert.Equal(0.015f, HudRig.Snap(0.0162f), 6);
            Assert.Equal(-0.005f, HudRig.Snap(-0.0068f), 6);
        }

        // Grabs with a fresh press at a point in rig space, moves the hand by the given amount, lets go.
        private void Drag(Vector3 from, Vector3 by)
        {
            Aim(from);
            Frames(1);
            Right.Input.TriggerPressed = true;
            Frames(1);
            Aim(from + by);
            Frames(5);
            Right.Input.TriggerPressed = false;
            Frames(1);
        }

        // Turns the right hand toward a point on the Ammo panel's plane, given in rig space.
        private void Aim(Vector3 rigPoint)
        {
            Vector3 target = HudRig.Instance.transform.TransformPoint(rigPoint + new Vector3(0f, 0f, 0.0018f));
            Right.transform.rotation = Quaternion.LookRotation(target - Right.transform.position, Vector3.up);
        }
    }
}
