// The tests' host: each test gets a fresh stand-in world (a scene load of EngineHost), its own
// config folder and a captured log, then loads the plug-in as example/ does. What the plug-in
// keeps for the life of the process (the rig, the hit-marker pool, the scan budget) survives, as
// in the game, so the tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Dravirix.H3UD;
using FistVR;
using Sodalite.Api;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace H3UD.Tests
{
    public abstract class HudTest : IDisposable
    {
        private static readonly TextWriter StdOut = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        protected readonly string Dir;
        protected FVRPlayerBody Body;
        protected FVRViveHand Right, Left;
        internal H3udPlugin Plugin;

        protected HudTest()
        {
            Console.SetOut(_log);
            EngineHost.Reset();
            GM.CurrentPlayerBody = null;
            GM.TNH_Manager = null;
            GM.TNHOptions = null;
            AM.RoundDisplayNames.Clear();
            WristMenuAPI.Sections.Clear();
            Dir = Path.Combine(Path.GetTempPath(), "h3ud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Paths.ConfigPath = Dir;
        }

        public void Dispose()
        {
            if (HudRig.Instance != null) HudRig.Instance.SetEditing(false);
            EngineHost.Reset();
            GM.CurrentPlayerBody = null;
            GM.TNH_Manager = null;
            Console.SetOut(StdOut);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        protected string Log { get { return _log.ToString(); } }
        protected string CfgPath { get { return Path.Combine(Dir, H3udPlugin.Guid + ".cfg"); } }
        protected string Cfg { get { return File.ReadAllText(CfgPath); } }

        // The loader's part: a GameObject with the plug-in added, then one frame.
        protected void Load()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<H3udPlugin>();
            Frames(2);
        }

        protected static void Frames(int n, float dt = 1f / 90f)
        {
            for (int i = 0; i < n; i++) EngineHost.Frame(dt);
        }

        // A player at the origin looking along +Z: head 1.7 m up, hands ahead of it, 100/100 HP.
        protected FVRPlayerBody Player()
        {
            Body = new GameObject("Player").AddComponent<FVRPlayerBody>();
            Body.Health = 100f;
            Body.m_startingHealth = 100f;
            Body.Head = new GameObject("Head").transform;
            Body.Head.SetParent(Body.transform, false);
            Body.Head.position = new Vector3(0f, 1.7f, 0f);
            Right = Hand("RightHand", 0.2f);
            Left = Hand("LeftHand", -0.2f);
            Body.RightHand = Right.transform;
            Body.LeftHand = Left.transform;
            GM.CurrentPlayerBody = Body;
            return Body;
        }

        private FVRViveHand Hand(string name, float x)
        {
            FVRViveHand hand = new GameObject(name).AddComponent<FVRViveHand>();
            hand.transform.SetParent(Body.transform, false);
            hand.transform.position = new Vector3(x, 1.3f, 0.3f);
            return hand;
        }

        // A rifle in the right hand with a magazine of the given load and a chambered round.
        protected FVRFireArm Rifle(int rounds, int capacity, bool chambered)
        {
            FVRFireArm gun = new GameObject("Rifle").AddComponent<FVRFireArm>();
            gun.transform.position = new Vector3(0.2f, 1.4f, 0.4f);
            gun.ObjectWrapper = new FVRObject();
            gun.ObjectWrapper.DisplayName = "Rifle";
            gun.RoundType = FireArmRoundType.a556;
            gun.MagazineType = FireArmMagazineType.AR15;
            gun.Magazine = Magazine(rounds, capacity, gun);
            FVRFireArmChamber ch = new GameObject("Chamber").AddComponent<FVRFireArmChamber>();
            ch.transform.SetParent(gun.transform, false);
            if (chambered)
            {
                ch.m_round = new GameObject("Round").AddComponent<FVRFireArmRound>();
                ch.m_round.RoundType = FireArmRoundType.a556;
                ch.IsFull = true;
            }
            gun.FChambers.Add(ch);
            Right.CurrentInteractable = gun;
            return gun;
        }

        protected static FVRFireArmMagazine Magazine(int rounds, int capacity, FVRFireArm gun)
        {
            FVRFireArmMagazine mag = new GameObject("Magazine").AddComponent<FVRFireArmMagazine>();
            mag.RoundType = FireArmRoundType.a556;
            mag.MagazineType = FireArmMagazineType.AR15;
            mag.m_numRounds = rounds;
            mag.m_capacity = capacity;
            mag.FireArm = gun;
            return mag;
        }

        // A fuel cell holding fuel of a 200 tank, mounted on gun (or loose when null).
        protected static FVRFireArmMagazine Cell(float fuel, FVRFireArm gun)
        {
            FVRFireArmMagazine cell = Magazine(0, 0, gun);
            cell.MagazineType = FireArmMagazineType.FuelCell;
            cell.FuelAmountLeft = fuel;
            cell.m_startingFuel = 200f;
            return cell;
        }

        // A new object with component T at a world position.
        protected static T At<T>(string name, Vector3 p) where T : Component
        {
            T c = new GameObject(name).AddComponent<T>();
            c.transform.position = p;
            return c;
        }

        // A quickbelt slot on the body holding the object.
        protected FVRQuickBeltSlot Slot(FVRPhysicalObject obj)
        {
            FVRQuickBeltSlot slot = new GameObject("Slot").AddComponent<FVRQuickBeltSlot>();
            slot.transform.SetParent(Body.transform, false);
            slot.CurObject = obj;
            Body.QuickbeltSlots.Add(slot);
            return slot;
        }

        // ---- the wrist menu ----

        protected static WristMenuButton Button(string captionStart)
        {
            foreach (WristMenuSectionProxy section in WristMenuAPI.Sections)
                foreach (WristMenuButton b in section.Buttons)
                    if (b.Text.StartsWith(captionStart)) return b;
            throw new InvalidOperationException("no wrist button " + captionStart);
        }

        protected static void Click(string captionStart)
        {
            Button(captionStart).Click();
            Frames(2);
        }

        // ---- the config file ----

        // The value written under [section] for key.
        protected string CfgValue(string section, string key)
        {
            Match m = Regex.Match(Cfg, @"\[" + Regex.Escape(section) + @"\][^\[]*?\n" + Regex.Escape(key) + @" = ([^\r\n]*)");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Edits the file as a user does, then runs frames past the poll period so it is reloaded.
        protected void EditCfg(string section, string key, string value)
        {
            string text = Cfg;
            Match m = Regex.Match(text, @"\[" + Regex.Escape(section) + @"\][^\[]*?\n" + Regex.Escape(key) + @" = ([^\r\n]*)");
            Assert.True(m.Success, "no entry " + section + "/" + key);
            text = text.Substring(0, m.Groups[1].Index) + value + text.Substring(m.Groups[1].Index + m.Groups[1].Length);
            File.WriteAllText(CfgPath, text);
            File.SetLastWriteTimeUtc(CfgPath, DateTime.UtcNow.AddSeconds(10));
            Frames(40, 0.1f);
        }

        // ---- what the HUD shows ----

        // The hit marks on show: the active renderers under the marker root.
        protected static List<MeshRenderer> Marks()
        {
            List<MeshRenderer> marks = new List<MeshRenderer>();
            foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                if (r.transform.parent != null && r.transform.parent.name == "H3UD_Hitmarks") marks.Add(r);
            return marks;
        }

        internal static HudPart Part(PartId id)
        {
            return HudRig.Instance.Part(id);
        }

        protected static bool Shown(PartId id)
        {
            return Part(id).gameObject.activeInHierarchy;
        }

        // The panel's text lines (Font = Vanilla).
        internal static string Lines(PartId id)
        {
            return Part(id).GetComponentsInChildren<TextMesh>(true)[0].text;
        }

        internal static Texture2D Texture(PartId id)
        {
            MeshRenderer quad = Part(id).GetComponentsInChildren<MeshFilter>(true)[0].GetComponent<MeshRenderer>();
            return (Texture2D)quad.sharedMaterial.GetTexture("_MainTex");
        }

        // The dot at column x, row y (row 0 at the top) of the panel's texture.
        internal static Color32 Dot(PartId id, int x, int y)
        {
            Texture2D t = Texture(id);
            return t.GetPixels32()[(t.height - 1 - y) * t.width + x];
        }

        // Whether the panel's texture holds the text drawn in one colour, as DotSurface draws it.
        internal static bool Shows(PartId id, string text)
        {
            Color32 unused;
            return Find(id, text, out unused);
        }

        internal static bool Find(PartId id, string text, out Color32 colour)
        {
            Texture2D t = Texture(id);
            Color32[] px = t.GetPixels32();
            DotSurface mask = new DotSurface(text.Length * 6, 7);
            mask.Text(0, 0, text, new Color32(255, 255, 255, 255));
            for (int oy = 0; oy + 7 <= t.height; oy++)
                for (int ox = 0; ox + mask.W - 1 <= t.width; ox++)
                    if (MatchAt(px, t.width, t.height, mask, ox, oy, out colour)) return true;
            colour = default(Color32);
            return false;
        }

        private static bool MatchAt(Color32[] px, int w, int h, DotSurface mask, int ox, int oy, out Color32 colour)
        {
            colour = default(Color32);
            int first = -1;
            for (int i = 0; i < 7 * (mask.W - 1) && first < 0; i++)
                if (mask.Px[mask.Index(i % (mask.W - 1), i / (mask.W - 1))].a != 0) first = i;
            if (first < 0) return false;
            colour = px[(h - 1 - (oy + first / (mask.W - 1))) * w + ox + first % (mask.W - 1)];
            if (colour.a < 128) return false;
            for (int y = 0; y < 7; y++)
                for (int x = 0; x < mask.W - 1 && ox + x < w; x++)
                {
                    bool on = mask.Px[mask.Index(x, y)].a != 0;
                    if (on != Same(px[(h - 1 - (oy + y)) * w + ox + x], colour)) return false;
                }
            return true;
        }

        internal static bool Same(Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }
    }
}
