using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// HUD colours. Primary and Accent are configurable; Dim, Dark and Frame are
    /// derived from them by Apply. White and Cyan follow Primary, Amber follows Accent.
    /// </summary>
    internal static class HudPalette
    {
        public static Color32 White { get { return Primary; } }
        public static Color32 Amber { get { return Accent; } }
        public static Color32 Cyan { get { return Primary; } }
        public static Color32 Primary = new Color32(255, 176, 40, 255);
        public static Color32 Accent = new Color32(255, 176, 40, 255);
        public static Color32 Dim = new Color32(209, 144, 33, 255);
        public static Color32 Dark = new Color32(56, 38, 9, 255);
        public static Color32 Frame = new Color32(255, 176, 40, 90);
        public static Color32 Red = new Color32(255, 74, 64, 255);
        public static Color32 Green = new Color32(110, 236, 130, 255);

        public static void Apply(Color32 primary, Color32 accent)
        {
            Primary = primary;
            Accent = accent;
            Dim = HudMath.Scale(primary, 0.82f);
            Dark = HudMath.Scale(primary, 0.34f);
            Color32 frame = accent;
            frame.a = 90;
            Frame = frame;
        }
    }
}
