using Dravirix.H3UD;
using FistVR;
using UnityEngine;
using Xunit;

namespace H3UD.Tests
{
    // A lit grenade near the head.
    public class GrenadeTests : HudTest
    {
        private static readonly Color32 Far = new Color32(255, 255, 255, 255);
        private static readonly Color32 Danger = new Color32(255, 74, 64, 255);

        private static T Grenade<T>(float x, float z) where T : Component
        {
            return At<T>(typeof(T).Name, new Vector3(x, 1.7f, z));
        }

        [Fact]
        public void LitGrenadeNearShowsEdgeDiamondTurningDangerClose()
        {
            Player();
            PinnedGrenade pinned = Grenade<PinnedGrenade>(0f, 5f);           // 5 m ahead, not lit yet
            Grenade<FVRCappedGrenade>(0f, -1f);                              // close behind, not lit
            Grenade<FVRCappedGrenade>(9f, 0f).m_isLit = true;                // lit, 9 m to the right
            Grenade<SosigWeapon>(-1f, 0f).m_isLit = true;                    // a sosig's gun, not a grenade
            SosigWeapon thrown = Grenade<SosigWeapon>(-12f, 0f);             // lit sosig grenade, too far
            thrown.Type = SosigWeaponType.Grenade;
            thrown.m_isLit = true;
            Load();
            Frames(90);
            Assert.Empty(ThreatReader.Current);
            Assert.False(Shown(PartId.Grenades));

            pinned.m_isLit = true;
            Frames(90);
            Assert.Single(ThreatReader.Current);
            Assert.True(Shown(PartId.Grenades));
            // Ahead = the top edge: a radius-4 diamond centred at column 120, row 4, far colour.
            Assert.True(Same(Far, Dot(PartId.Grenades, 120, 0)) && Same(Far, Dot(PartId.Grenades, 116, 4)));
            Assert.True(Same(Far, Dot(PartId.Grenades, 124, 4)) && Dot(PartId.Grenades, 115, 4).a == 0);
            Assert.Equal(0, Dot(PartId.Grenades, 120, 155).a);               // nothing behind
            Assert.Equal(0, Dot(PartId.Grenades, 4, 80).a);                  // nothing to the sides

            pinned.transform.position = new Vector3(0f, 1.7f, 2f);
            bool danger = false, blank = false;
            for (int i = 0; i < 30; i++)
            {
                Frames(3);
                Color32 c = Dot(PartId.Grenades, 120, 4);
                danger |= Same(Danger, c);
                blank |= c.a == 0;
                Assert.False(Same(Far, c));
            }
            Assert.True(danger && blank);                                    // red and flickering

            Click("Grenades:");
            Frames(90);
            Assert.Empty(ThreatReader.Current);
            Assert.False(Shown(PartId.Grenades));
        }
    }
}
