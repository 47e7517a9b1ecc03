// Stand-in for the game's assembly (Assembly-CSharp, namespace FistVR): guns, chambers,
// ammunition containers, rounds, attachments and grenades. Plain public fields that the host
// sets; no game logic.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    // Calibres.
    public enum FireArmRoundType
    {
        a22_LR,
        a9mm,
        a45_ACP,
        a357,
        a556,
        a762x39,
        a308,
        a12g,
        a50BMG,
        a40mm
    }

    // Round sub-classes; the names are shown (upper-cased) after the calibre.
    public enum FireArmRoundClass
    {
        FMJ,
        HP,
        AP,
        Tracer,
        Incendiary,
        Subsonic,
        Match,
        Buckshot,
        Birdshot,
        Slug,
        Flechette,
        Explosive
    }

    // Magazine formats; mNone means the gun takes no magazine.
    public enum FireArmMagazineType
    {
        mNone,
        g22LR,
        AK,
        AR15,
        Pistol9mm,
        Drum,
        FuelCell
    }

    // Clip formats; mNone means the gun takes no clip.
    public enum FireArmClipType
    {
        mNone,
        AR,
        AP,
        Stripper5,
        EnBloc8
    }

    // A round seated in a magazine (or on a belt).
    public class FVRLoadedRound
    {
        public FireArmRoundClass LR_Class;
    }

    // The belt a belt-fed gun is carrying.
    public class FVRBeltData
    {
        public int NumRoundsOnBelt;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        // An extra magazine mount on the gun (e.g. an under-barrel tube).
        public class SecondaryMagazineSlot
        {
            public FVRFireArmMagazine Magazine;
        }

        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public FireArmClipType ClipType;
        public FVRFireArmMagazine Magazine;
        public FVRFireArmClip Clip;
        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
        public bool UsesBelts;
        public bool UsesBeltBoxes;
        public bool HasBelt;
        public FVRBeltData BeltDD;
        public SecondaryMagazineSlot[] SecondaryMagazineSlots = new SecondaryMagazineSlot[0];
    }

    public class BreakActionWeapon : FVRFireArm
    {
        public class BreakActionBarrel
        {
            public FVRFireArmChamber Chamber;
            public bool m_isHammerCocked;
        }

        public BreakActionBarrel[] Barrels = new BreakActionBarrel[0];
        public bool FireAllBarrels;
        public int m_curBarrel;
    }

    public class Derringer : FVRFireArm
    {
        public class DBarrel
        {
            public FVRFireArmChamber Chamber;
        }

        public List<DBarrel> Barrels = new List<DBarrel>();
        public int m_curBarrel;
    }

    // Fuel-fed guns.
    public class sblp : FVRFireArm
    {
    }

    public class FlameThrower : FVRFireArm
    {
    }

    public class RevolverCylinder : MonoBehaviour
    {
        // The chamber currently lined up with the barrel, set by the host.
        public int ClosestChamberIndex;

        public int GetClosestChamberIndex()
        {
            return ClosestChamberIndex;
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FVRFireArmRound m_round;
        public bool IsFull;
        public bool IsSpent;
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        // One more round carried in the same stack.
        public class ProxyRound
        {
            public FireArmRoundType Type;
            public FireArmRoundClass Class;
        }

        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public List<ProxyRound> ProxyRounds = new List<ProxyRound>();
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public int m_numRounds;
        public int m_capacity;
        public FVRLoadedRound[] LoadedRounds = new FVRLoadedRound[0];
        public bool IsBeltBox;
        // The gun the magazine is mounted on; null when loose.
        public FVRFireArm FireArm;
        public float FuelAmountLeft;
        public float m_startingFuel;
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        public class FVRLoadedRound
        {
            public FireArmRoundClass LR_Class;
        }

        public FireArmRoundType RoundType;
        public FireArmClipType ClipType;
        public int m_numRounds;
        public int m_capacity;
        public FVRLoadedRound[] LoadedRounds = new FVRLoadedRound[0];
        // The gun the clip is seated in; null when loose.
        public FVRFireArm FireArm;
    }

    public class SpeedloaderChamber
    {
        public bool IsLoaded;
        public FireArmRoundType Type;
        public FireArmRoundClass LoadedClass;
    }

    public class Speedloader : FVRPhysicalObject
    {
        public List<SpeedloaderChamber> Chambers = new List<SpeedloaderChamber>();
    }

    public class FVRFireArmBeltSegment : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public List<FVRLoadedRound> RoundList = new List<FVRLoadedRound>();
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public enum MountType
        {
            Picatinny,
            Muzzle,
            UnderBarrel,
            Stock,
            Bespoke
        }

        public MountType Type;
    }

    // Hand grenades: lit once the pin or cap is off.
    public class PinnedGrenade : FVRPhysicalObject
    {
        public bool m_isLit;
    }

    public class FVRCappedGrenade : FVRPhysicalObject
    {
        public bool m_isLit;
    }
}
