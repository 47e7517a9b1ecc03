// Stand-in for the game's assembly (Assembly-CSharp, namespace FistVR): enemies, their body
// links and their weapons. Plain public fields that the host sets; no game logic.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState
        {
            Healthy,
            Dazed,
            Unconscious,
            Dead
        }

        public List<SosigLink> Links = new List<SosigLink>();
        public SosigBodyState BodyState;
    }

    // One body part; integrity falls as it takes damage.
    public class SosigLink : MonoBehaviour
    {
        public float m_integrity = 1f;
        public bool m_isExploded;
    }

    public enum SosigWeaponType
    {
        Gun,
        Melee,
        Grenade
    }

    public class SosigWeapon : MonoBehaviour
    {
        public SosigWeaponType Type;
        public bool m_isLit;
    }
}
