using System;
using System.IO;
using Dravirix.H3UD;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // The HUD follows the head.
    public class FollowTests : HudTest
    {
        [Fact]
        public void RigFollowsHeadOnTheCurveTiltedAndLevelWithHorizonLock()
        {
            File.WriteAllText(CfgPath, "[2 HUD]\nLagMs = 0\nDistance = 1\nLift = 0.1\n\n[9 Ammo Panel]\nOffsetX = 1.5\n");
            Player();
            Load();
            Transform head = Body.Head, rig = HudRig.Instance.transform;
            head.position = new Vector3(1f, 1.6f, 2f);
            head.rotation = Quaternion.Euler(30f, 90f, 0f);     // east, 30 degrees down
            Frames(3);
            // LagMs 0: locked to the head, Distance ahead and Lift up
            Near(head.position + head.forward + new Vector3(0f, 0.1f, 0f), rig.position);
            Near(head.forward, rig.forward);

            // on the 0.9 m curve: x held to 92% of the radius, set back by the sag, turned 180 + asin
            double x = 0.9 * 0.92;
            Transform ammo = Part(PartId.Ammo).transform, compass = Part(PartId.Compass).transform;
            Near(new Vector3((float)x, -0.285f, (float)(Math.Sqrt(0.81 - x * x) - 0.9) + 3 * 0.0006f), ammo.localPosition);
            Near(Quaternion.Euler(0f, 180f + (float)(Math.Asin(0.92) * 180 / Math.PI), 0f) * Vector3.forward, ammo.localRotation * Vector3.forward);
            Near(new Vector3(0f, 0.26f, 0f), compass.localPosition);
            Near(Vector3.back, compass.localRotation * Vector3.forward);

            // HorizonLock: level, heading only; looking straight up keeps the last heading
            EditCfg("2 HUD", "HorizonLock", "true");
            Near(head.position + Vector3.right + new Vector3(0f, 0.1f, 0f), rig.position);
            Near(Vector3.right, rig.forward);
            head.rotation = Quaternion.Euler(-90f, 0f, 0f);
            Frames(3);
            Near(Vector3.right, rig.forward);

            // LagMs 120: one frame after turning south the rig has come 1 - exp(-dt / 0.12) of the way
            EditCfg("2 HUD", "LagMs", "120");
            head.rotation = Quaternion.Euler(0f, 180f, 0f);
            Frames(1);
            float part = 1f - (float)Math.Exp(-1.0 / 90 / 0.12);
            Near(Quaternion.Euler(0f, 90f + 90f * part, 0f) * Vector3.forward, rig.forward);
            Frames(180);
            Near(Vector3.back, rig.forward);

            // tilt settings turn the rig but do not move it
            EditCfg("2 HUD", "Pitch", "20");
            EditCfg("2 HUD", "Roll", "30");
            Near(Quaternion.Euler(20f, 180f, 0f) * Vector3.forward, rig.forward);
            Near(Quaternion.Euler(20f, 180f, 0f) * Quaternion.Euler(0f, 0f, 30f) * Vector3.up, rig.rotation * Vector3.up);
            Near(head.position + Vector3.back + new Vector3(0f, 0.1f, 0f), rig.position);
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude < 0.001f, "expected " + Str(expected) + " got " + Str(actual));
        }

        private static string Str(Vector3 v)
        {
            return "(" + v.x.ToString("F4") + ", " + v.y.ToString("F4") + ", " + v.z.ToString("F4") + ")";
        }
    }
}
