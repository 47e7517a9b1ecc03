// Stand-in for the game's assembly (Assembly-CSharp, namespace FistVR): interactive and physical
// objects and the object wrapper. Plain public fields that the host sets; no game logic.
using UnityEngine;

namespace FistVR
{
    // Anything a hand can hold or point at.
    public class FVRInteractiveObject : MonoBehaviour
    {
    }

    // An interactive object with a body: guns, ammunition, items.
    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public FVRObject ObjectWrapper;
    }

    // The catalogue entry behind a physical object: its name, category and tags.
    public class FVRObject
    {
        public enum ObjectCategory
        {
            Uncategorized,
            Firearm,
            Magazine,
            Clip,
            Cartridge,
            SpeedLoader,
            Attachment,
            MeleeWeapon,
            Thrown,
            Explosive,
            Tool
        }

        public enum OTagAttachmentFeature
        {
            None,
            Magnification,
            Suppression,
            Illumination,
            LaserSight,
            ReflexSight,
            IronSight,
            ForeGrip,
            Stock,
            Adapter,
            Decoration
        }

        public enum OTagMeleeStyle
        {
            None,
            Edged,
            Blunt,
            Piercing,
            Shield
        }

        public enum OTagMeleeHandedness
        {
            None,
            OneHanded,
            TwoHanded
        }

        public enum OTagThrownType
        {
            None,
            Pinned,
            TimedFuse,
            Impact
        }

        public enum OTagThrownDamageType
        {
            None,
            Kinetic,
            Explosive,
            Fire,
            Smoke,
            Flash
        }

        public string DisplayName;
        public ObjectCategory Category;
        public OTagAttachmentFeature TagAttachmentFeature;
        public OTagMeleeStyle TagMeleeStyle;
        public OTagMeleeHandedness TagMeleeHandedness;
        public OTagThrownType TagThrownType;
        public OTagThrownDamageType TagThrownDamageType;
    }
}
