using Dravirix.H3UD;
using Xunit;

namespace H3UD.Tests
{
    // J1: the loader adds the plug-in.
    public class StartTests : HudTest
    {
        [Fact]
        public void StartWritesDefaultsBuildsRigAndWristPages()
        {
            Player();
            Rifle(12, 30, true);
            Load();
            Frames(30);
            Assert.Contains("H3UD ready.", Log);
            Assert.Contains("wrist menu pages installed: H3UD + H3UD Panels", Log);
            Assert.Equal("0.7", CfgValue("2 HUD", "Distance"));
            Assert.Equal("HUD: ON", Button("HUD").Text);
            Assert.Equal("Dist + 70cm", Button("Dist +").Text);
            Assert.True(Shows(PartId.Ammo, "MAG 12/30 +1"));
        }
    }
}
