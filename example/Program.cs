// The host's part, and no more: sets up the loader's folders, builds a small game world with the
// stand-ins (stubs/), loads the plug-in as the loader does, runs two seconds of frames and prints
// what a renderer would show. Edit BepInEx/config/Dravirix.H3UD.cfg and run again to see a setting.
using System;
using System.IO;
using BepInEx;
using Dravirix.H3UD;
using FistVR;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Paths.ConfigPath = Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config");
        Directory.CreateDirectory(Paths.ConfigPath);

        // The player: head, both hands, 100 of 100 health.
        FVRPlayerBody body = new GameObject("Player").AddComponent<FVRPlayerBody>();
        body.Health = 100f;
        body.m_startingHealth = 100f;
        body.Head = new GameObject("Head").transform;
        body.Head.position = new Vector3(0f, 1.7f, 0f);
        body.RightHand = Hand("RightHand", 0.2f).transform;
        body.LeftHand = Hand("LeftHand", -0.2f).transform;
        GM.CurrentPlayerBody = body;
        AM.RoundDisplayNames[FireArmRoundType.a556] = "5.56x45mm";

        // A rifle in the right hand: a 30-round magazine holding 12 and one round chambered.
        FVRFireArm rifle = new GameObject("Rifle").AddComponent<FVRFireArm>();
        rifle.transform.position = new Vector3(0.2f, 1.4f, 0.4f);
        rifle.ObjectWrapper = new FVRObject();
        rifle.ObjectWrapper.DisplayName = "Rifle";
        rifle.RoundType = FireArmRoundType.a556;
        rifle.MagazineType = FireArmMagazineType.AR15;
        rifle.Magazine = Magazine(12, rifle);
        FVRFireArmChamber chamber = new GameObject("Chamber").AddComponent<FVRFireArmChamber>();
        chamber.transform.SetParent(rifle.transform, false);
        chamber.m_round = new GameObject("Round").AddComponent<FVRFireArmRound>();
        chamber.m_round.RoundType = FireArmRoundType.a556;
        chamber.IsFull = true;
        rifle.FChambers.Add(chamber);
        body.RightHand.GetComponent<FVRViveHand>().CurrentInteractable = rifle;

        // One spare full magazine in a quickbelt slot.
        FVRQuickBeltSlot slot = new GameObject("Slot").AddComponent<FVRQuickBeltSlot>();
        slot.transform.SetParent(body.transform, false);
        slot.CurObject = Magazine(30, null);
        body.QuickbeltSlots.Add(slot);

        // The loader adds the plug-in to an object; the engine then runs the frames.
        new GameObject("BepInEx_Manager").AddComponent<H3udPlugin>();
        for (int i = 0; i < 180; i++) EngineHost.Frame(1f / 90f);

        // Each visible panel's texture, one character per dot, top row first.
        foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            if (!r.enabled || r.sharedMaterial == null || r.transform.parent == null) continue;
            Texture2D tex = r.sharedMaterial.GetTexture("_MainTex") as Texture2D;
            if (tex == null) continue;
            Console.WriteLine("-- " + r.transform.parent.name + " " + tex.width + "x" + tex.height);
            Color32[] px = tex.GetPixels32();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                char[] row = new char[tex.width];
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = px[y * tex.width + x];
                    int lum = c.a < 128 ? 0 : c.r + c.g + c.b;
                    row[x] = lum > 400 ? '#' : (lum > 150 ? '+' : ' ');
                }
                Console.WriteLine(new string(row).TrimEnd());
            }
        }
    }

    private static FVRViveHand Hand(string name, float x)
    {
        FVRViveHand hand = new GameObject(name).AddComponent<FVRViveHand>();
        hand.transform.position = new Vector3(x, 1.3f, 0.3f);
        return hand;
    }

    private static FVRFireArmMagazine Magazine(int rounds, FVRFireArm gun)
    {
        FVRFireArmMagazine mag = new GameObject("Magazine").AddComponent<FVRFireArmMagazine>();
        mag.RoundType = FireArmRoundType.a556;
        mag.MagazineType = FireArmMagazineType.AR15;
        mag.m_capacity = 30;
        mag.m_numRounds = rounds;
        mag.FireArm = gun;
        return mag;
    }
}
