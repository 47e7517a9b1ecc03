// Stand-in for the game's assembly (Assembly-CSharp, namespace FistVR): the Take and Hold mode -
// manager, hold points, supply points, encryption targets, system core and run options.
// Plain public fields that the host sets; no game logic.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum TNH_Phase
    {
        StartUp,
        Take,
        Hold,
        Completed,
        Dead,
        HoldBreachless
    }

    // Encryption node kinds; the names are shown upper-cased.
    public enum TNH_EncryptionType
    {
        Static,
        Armored,
        Swarm,
        Splitting,
        Hidden,
        Moving,
        Healing,
        Shifting
    }

    public class TNH_Manager : MonoBehaviour
    {
        public TNH_Phase Phase;
        public int m_level;
        public int m_maxLevels;
        public int m_numTokens;
        // Run counters the score is built from.
        public int[] Nums = new int[0];
        public TNH_HoldPoint CurHoldPoint;
        public List<TNH_HoldPoint> HoldPoints = new List<TNH_HoldPoint>();
        public int m_curHoldIndex;
        public List<TNH_SupplyPoint> SupplyPoints = new List<TNH_SupplyPoint>();
        // Indices into SupplyPoints of the points open this level.
        public List<int> m_activeSupplyPointIndicies = new List<int>();
    }

    public class TNH_HoldPoint : MonoBehaviour
    {
        public enum HoldState
        {
            Beginning,
            Analyzing,
            Hacking,
            Transition,
            Ending
        }

        public bool m_isInHold;
        public HoldState m_state;
        public float m_tickDownToFailure;
        public int m_phaseIndex;
        public int m_maxPhases;
        public List<TNH_EncryptionTarget> m_activeTargets = new List<TNH_EncryptionTarget>();
        public TNH_HoldPointSystemCore m_systemCore;
        public Transform SpawnPoint_SystemNode;
        public List<Transform> SpawnPoints_SystemNode = new List<Transform>();
    }

    public class TNH_SupplyPoint : MonoBehaviour
    {
        public Transform SpawnPoint_PlayerSpawn;
        public Transform Bounds;
    }

    public class TNH_EncryptionTarget : MonoBehaviour
    {
        public TNH_EncryptionType Type;
        public int m_hitsLeft;
        public int m_subTargetsLeft;
        public bool UsesDamagePerHit;
        public float m_damageLeft;
        // Sub-target objects; an inactive or destroyed one is gone.
        public List<GameObject> SubTargs = new List<GameObject>();
        public List<float> TendrilFloats = new List<float>();
    }

    public class TNH_EncryptionTarget_SubTarget : MonoBehaviour
    {
        public bool UsesLife;
        public float m_life;
    }

    public class TNH_HoldPointSystemCore : MonoBehaviour
    {
        public enum SystemCoreMode
        {
            Idle,
            Active,
            Disabled
        }

        public Transform NodeCenter;
        public SystemCoreMode Mode;
        public float m_health;
    }

    public enum TNHSetting_TargetMode
    {
        AllTypes,
        Simple,
        NoTargets
    }

    public enum TNHModifier_AIDifficulty
    {
        Arcade,
        Standard
    }

    public enum TNHModifier_RadarMode
    {
        Standard,
        Omnipresent,
        Off
    }

    // The run's options.
    public class TNHFlags
    {
        public TNHSetting_TargetMode TargetModeSetting;
        public TNHModifier_AIDifficulty AIDifficultyModifier;
        public TNHModifier_RadarMode RadarModeModifier;
    }
}
