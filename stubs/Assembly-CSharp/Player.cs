// Stand-in for the game's assembly (Assembly-CSharp, namespace FistVR): the player body, hands
// and quickbelt slots. Plain public fields that the host sets; no game logic.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public Transform LeftHand;
        public Transform RightHand;
        public float Health;
        public float m_startingHealth;
        public GameObject HealthBar;
        public List<FVRQuickBeltSlot> QuickbeltSlots = new List<FVRQuickBeltSlot>();
    }

    // The controller buttons of one hand, as read this frame.
    public class HandInput
    {
        public bool TriggerPressed;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public FVRInteractiveObject CurrentInteractable;
        public HandInput Input = new HandInput();
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public FVRPhysicalObject CurObject;
        public FVRInteractiveObject HeldObject;
    }
}
