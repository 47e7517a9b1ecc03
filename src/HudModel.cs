using FistVR;

namespace Dravirix.H3UD
{
    public enum FontMode
    {
        Dots = 0,    // dot-matrix font
        Vanilla = 1  // the game's own font
    }

    // The HUD's placement and options.
    internal struct HudSettings
    {
        // Global.
        public bool Enabled;
        public bool OnTop;           // plates may render over near scene geometry when true
        public bool VanillaFont;
        public bool CompassMarkers;
        public bool AmmoReserve;     // the spare-ammo count beside the count
        public bool HealthBar;
        public float DotSize;        // dot pitch, meters
        public float Distance;       // HUD float distance in front of the eyes, meters
        public float Lift;           // HUD float height offset, meters
        public float LagMs;          // follow lag
        public float PlateAlpha;     // panel background transparency, 0 none, 1 solid
        public UnityEngine.Color32 Background;
        public UnityEngine.Color32 Text;
        public UnityEngine.Color32 Accent;
        public float VanillaSize;
        public float CompassFov;
        public float MarkerBand;
        public float MarkerOffset;
        public float DataInterval;   // seconds between data refreshes
        // Tilt offsets, degrees.
        public float Yaw;
        public float Pitch;
        public float Roll;
        // Curvature radius, meters; small values mean flat.
        public float CurveRadius;
        public float ScanRadius;
        public bool HorizonLock;  // yaw-only updates
        // Move and resize adjust mode: how fast a drag changes the size.
        public float AdjustGain;

        // Per-part state, indexed by PartId. Offsets are panel-relative meters, the other
        // arrays hold per-part sizes and enable checkboxes.
        public bool[] PartOn;
        public float[] OffX;
        public float[] OffY;
        public float[] OffZ;
        public int[] SizeW;
        public int[] SizeH;
    }

    // One frame's game snapshot, collected by the data pass. Fields are meaningless when the
    // matching ok flag is false.
    internal struct HudSnapshot
    {
        // Status.
        public bool BodyOk;
        public float Health;
        public float MaxHealth;

        // Weapon and ammo.
        public bool WeaponOk;
        public bool NoAmmoModel;
        public int HandTag;
        public bool TwoWeapons;
        public string WeaponName;
        public string RoundName;
        public bool HasMag;
        public bool HasClip;
        public bool HasBelt;
        public bool BeltInBox;
        public int MagRounds;
        public int MagCapacity;
        public bool IsFuel;
        public int FuelPercent;
        public bool FuelHasPercent;    // this build's magazines carry a full-tank value
        public int FuelAmount;         // raw fuel left, when there is no full-tank value
        public int ChamberLive;
        public int ChamberCount;
        public int ClipRounds;
        public int ClipCapacity;
        public int BeltRounds;
        public int ReserveRounds;
        public int ReserveMags;
        public int ReserveFuelPercent;
        public float ReserveFuelRaw;
        public int WeaponChambers;
        public bool HeldAmmoOk;        // a spare round or magazine/clip/speedloader in the other hand
        public bool AmmoWins;
        public string HeldAmmoName;
        public string HeldAmmoTitle;   // the held container's own name, when it has one
        public string HeldAmmoRound;
        public int HeldAmmoRounds;
        public int HeldAmmoCapacity;
        public FireArmRoundType WeaponRoundType;
        public FireArmMagazineType WeaponMagType;
        public FireArmClipType WeaponClipType;
        public int HeldKind;
        public FireArmRoundType HeldRoundType;
        public FireArmMagazineType HeldMagType;
        public FireArmClipType HeldClipType;
        public int HeldFits;
        public bool HeldItemOk;
        public string HeldItemName;
        public string HeldItemKind;
        public string HeldItemFeature;
        public string HeldItemExtra;

        public float Heading;                 // compass

        // Runs and score.
        public bool TnhOk;
        public int Score;
        public int Mult;
        public int Level;
        public int MaxLevels;
        public int Tokens;
        public string PhaseName;
        public string HoldStateName;

        // Holds.
        public float HoldTimer;
        public int HoldNumber;
        public int HoldTotal;
        public int HoldPhaseNumber;
        public int HoldPhaseTotal;
        public float HoldDistance;
        public float HoldBearing;
        public bool HoldOk;
        public bool HoldActive;

        // Encryption nodes of the current hold.
        public bool EncOk;
        public string EncType;
        public int EncLeft;
        public int EncTotal;

        // Compass markers.
        public HudMarker[] Markers;
        public int MarkerCount;
    }

    // One target's bearing and distance.
    internal struct HudMarker
    {
        public float Bearing;
        public float Distance;
        public float Height;
        public bool IsHold;
        public byte Kind;    // a HudMarkerKind value
    }

    // Marker kinds, compared with HudMarker.Kind.
    internal static class HudMarkerKind
    {
        public const byte Hold = 0;
        public const byte Supply = 1;
        public const byte Brief = 2;    // an encryption node
    }

    // The fixed part set, the index order of every per-part array in HudSettings.
    public enum PartId
    {
        Compass = 0,
        Status = 1,
        Score = 2,
        Ammo = 3,
        Health = 4,
        Reload = 5,
        Grenades = 6,
        Count = 7
    }
}
