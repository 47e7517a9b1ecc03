// Stand-in for the game's assembly (Assembly-CSharp, namespace FistVR): the global managers.
// Plain public fields and properties that the host sets; no game logic.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    // Game manager: the current player body and the Take and Hold run, when there is one.
    public class GM
    {
        public static FVRPlayerBody CurrentPlayerBody { get; set; }
        public static TNH_Manager TNH_Manager { get; set; }
        public static TNHFlags TNHOptions { get; set; }
    }

    // Sound manager: a UI sound request is only recorded.
    public class SM
    {
        public enum GlobalUISound
        {
            Boop,
            Beep,
            Click
        }

        public static int UISoundsPlayed;
        public static GlobalUISound LastUISound;
        public static Vector3 LastUISoundPosition;

        public static void PlayGlobalUISound(GlobalUISound sound, Vector3 position)
        {
            UISoundsPlayed++;
            LastUISound = sound;
            LastUISoundPosition = position;
        }
    }

    // Ammunition manager: round names from tables the host fills. A missing entry gives "".
    public class AM
    {
        public static readonly Dictionary<FireArmRoundType, string> RoundDisplayNames =
            new Dictionary<FireArmRoundType, string>();
        public static readonly Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, string>> FullRoundNames =
            new Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, string>>();

        public static string GetRoundDisplayName(FireArmRoundType type)
        {
            string name;
            return RoundDisplayNames.TryGetValue(type, out name) && name != null ? name : string.Empty;
        }

        public static string GetFullRoundName(FireArmRoundType type, FireArmRoundClass cls)
        {
            Dictionary<FireArmRoundClass, string> byClass;
            string name;
            if (FullRoundNames.TryGetValue(type, out byClass) && byClass != null
                && byClass.TryGetValue(cls, out name) && name != null)
            {
                return name;
            }
            return string.Empty;
        }
    }
}
