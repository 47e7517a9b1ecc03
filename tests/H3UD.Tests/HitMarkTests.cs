/*
 * Checks that damage spawns hit marks. Sosig links, encryption nodes and the system core each drop
 * a value, and each test then looks for a mark at that object's position. MarkAt picks a mark by
 * its world position and Rgb reads the mark's material colour. Colours, facing, size per metre and
 * expiry are checked against the config file.
 */
using System.Collections.Generic;
using System.IO;
using Dravirix.H3UD;
using FistVR;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // An X where a shot lands.
    public class HitMarkTests : HudTest
    {
        /// <summary>
        /// Returns the first showing mark within 1 mm of p, or null when none is there.
        /// </summary>
        private static MeshRenderer MarkAt(Vector3 p)
        {
            foreach (MeshRenderer r in Marks())
                if ((r.transform.position - p).magnitude < 0.001f) return r;
            return null;
        }

        /// <summary>
        /// Converts the material's _Color channels back to 0–255 integers, rounded, so they can be
        /// compared as text.
        /// </summary>
        private static string Rgb(MeshRenderer r)
        {
            Color c = r.sharedMaterial.GetColor("_Color");
            return Mathf.RoundToInt(c.r * 255) + "," + Mathf.RoundToInt(c.g * 255) + "," + Mathf.RoundToInt(c.b * 255);
        }

        [Fact]
        public void SosigLinkDamageMakesFacingMarksThatExpire()
        {
            Player();
            Sosig sosig = At<Sosig>("Sosig", new Vector3(0f, 0f, 6f));
            SosigLink head = At<SosigLink>("Head", new Vector3(0f, 1.7f, 6f));
            SosigLink leg = At<SosigLink>("Leg", new Vector3(2f, 0.5f, 6f));
            sosig.Links.Add(head);
            sosig.Links.Add(leg);
            // A hit colour that is no colour falls back to white; the kill colour is the user's.
            File.WriteAllText(CfgPath, "[12 Hitmarkers]\nHitColor = 12345G\nKillColor = 00FF00\nSizeCm = 3\n");
            Load();
            // The damage values are changed only after 120 frames, so the sosig has been picked up
            // before its links change.
            Frames(120);                                             // the sosig is listed
            Assert.Empty(Marks());

            // Integrity falling to 0.6 counts as a hit, shown in the hit colour. Falling to 0
            // counts as a kill, shown in the kill colour.
            head.m_integrity = 0.6f;
            leg.m_integrity = 0f;
            Frames(10);
            Assert.Equal(2, Marks().Count);
            MeshRenderer hit = MarkAt(head.transform.position), kill = MarkAt(leg.transform.position);
            Assert.Equal("255,255,255", Rgb(hit));
            Assert.Equal("0,255,0", Rgb(kill));
            // Facing the head, 3 cm per metre of distance wide.
            Vector3 eye = Body.Head.position;
            foreach (MeshRenderer r in new[] { hit, kill })
            {
                Vector3 to = r.transform.position - eye;
                Assert.True(Vector3.Dot(r.transform.forward, to.normalized) > 0.999f);
                // Width is 3 cm per metre from the eye. The head at 6 m gives 0.18. The leg at (2,
                // 0.5, 6) is about 6.44 m away, giving about 0.193.
                Assert.Equal(0.03f * to.magnitude, r.transform.localScale.x, 3);
            }

            // 40 frames at 1/90 s is about 0.44 s, past the 400 ms lifetime.
            Frames(40);                                              // LifetimeMs 400
            Assert.Empty(Marks());
        }

        [Fact]
        public void EncryptionNodeAndSystemCoreDamageMakeMarks()
        {
            Player();
            TNH_Manager m = GM.TNH_Manager = new GameObject("TNH").AddComponent<TNH_Manager>();
            m.Phase = TNH_Phase.Hold;
            TNH_HoldPoint hold = m.CurHoldPoint = At<TNH_HoldPoint>("Hold", new Vector3(0f, 0f, 10f));
            TNH_EncryptionTarget node = At<TNH_EncryptionTarget>("Node", new Vector3(-2f, 2f, 8f));
            node.m_hitsLeft = 2;
            node.m_subTargetsLeft = 1;
            hold.m_activeTargets.Add(node);
            hold.m_systemCore = At<TNH_HoldPointSystemCore>("Core", new Vector3(1f, 1f, 10f));
            hold.m_systemCore.m_health = 100f;
            Load();
            Frames(120);
            Assert.Empty(Marks());

            node.SubTargs.Add(new GameObject("Pip"));                // a sub-target appears between ticks
            Frames(5);
            node.m_hitsLeft = 1;
            Frames(5);
            Assert.Equal("255,255,255", Rgb(MarkAt(node.transform.position)));
            // 60 frames (about 0.67 s) outlast the white mark, so the next MarkAt finds the new
            // mark rather than the old one.
            Frames(60);
            node.m_hitsLeft = 0;
            Frames(5);
            // With no hits left on the node, the mark takes the red kill colour instead of white.
            Assert.Equal("255,74,64", Rgb(MarkAt(node.transform.position)));

            hold.m_systemCore.m_health = 60f;
            Frames(5);
            // A fall in core health alone makes a white hit mark at the core.
            Assert.Equal("255,255,255", Rgb(MarkAt(hold.m_systemCore.transform.position)));
        }
    }
}
