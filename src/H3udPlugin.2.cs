/*
 * Runs a head-following HUD for the game as a BepInEx plugin. It binds every option to the config
 * file, turns them into a HudSettings snapshot, and hands that snapshot to a HudRig. Config change
 * events, a once-a-second check of the file's write time, and two Sodalite wrist-menu pages all
 * set the same pair of dirty flags. Update clears those flags and reapplies settings and button
 * labels at most once per frame. Awake must bind the entries before hooking them. It must also
 * test the file for the colour keys before binding, since binding can add those keys.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// The plugin loads only inside h3vr.exe, and BepInEx will not load it unless Sodalite is
    /// present.
    /// </summary>
    [BepInPlugin(Guid, "H3UD", "1.0.1")]
    [BepInProcess("h3vr.exe")]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.HardDependency)]
    public class H3udPlugin : BaseUnityPlugin
    {
        public const string Guid = "Dravirix.H3UD";

        /// <summary>
        /// Set in Awake so static members, such as the button OnCreate callback, can reach the live
        /// plugin.
        /// </summary>
        public static H3udPlugin Instance;
        public static string PluginDir;
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Latest settings snapshot. ResolveSettings builds a new object on each apply rather than
        /// changing the old one.
        /// </summary>
        internal static HudSettings S;

        // 1 General
        ConfigEntry<bool> _enabled;

        // 2 HUD
        ConfigEntry<float> _dotSize, _distance, _lift, _lagMs, _plateAlpha;
        ConfigEntry<string> _textColor, _accentColor, _backgroundColor;
        ConfigEntry<bool> _onTop;
        ConfigEntry<FontMode> _font;
        ConfigEntry<float> _vanillaSize;

        // whole-HUD orientation / placement
        ConfigEntry<float> _yaw, _pitch, _roll, _curveRadius;

        ConfigEntry<float> _scanRadius;

        // update rate of the data-driven panels
        ConfigEntry<float> _dataHz;

        // 3 Compass
        ConfigEntry<float> _compassFov;
        ConfigEntry<bool> _compassMarkers;

        // marker tuning + height debug logging
        ConfigEntry<float> _markerBand;
        ConfigEntry<float> _markerOffset;
        ConfigEntry<bool> _debugHeights;
        /// <summary>
        /// Static copy of the DebugHeights entry, refreshed on each ResolveSettings, so other code
        /// can read it without the config entry.
        /// </summary>
        internal static bool DebugHeights;

        // 4 Ammo
        ConfigEntry<bool> _ammoReserve;
        ConfigEntry<float> _reserveScanMs;
        ConfigEntry<float> _fuelScanCm;

        // 5 Health
        ConfigEntry<bool> _healthBar;

        // per-part layout
        readonly ConfigEntry<bool>[] _partOn = new ConfigEntry<bool>[6];
        /// <summary>
        /// The per-part arrays are indexed by (int)PartId, in the same order as PartTitles. A slot
        /// that BindPart never filled stays null, and ResolveSettings treats it as off, zero offset
        /// and zero size.
        /// </summary>
        readonly ConfigEntry<float>[] _partX = new ConfigEntry<float>[6];
        readonly ConfigEntry<float>[] _partY = new ConfigEntry<float>[6];
        readonly ConfigEntry<float>[] _partZ = new ConfigEntry<float>[6];
        readonly ConfigEntry<int>[] _partW = new ConfigEntry<int>[6];
        readonly ConfigEntry<int>[] _partH = new ConfigEntry<int>[6];

        HudRig _rig;
        /// <summary>
        /// Starts true so the first Update after the rig exists pushes settings to it.
        /// </summary>
        bool _settingsDirty = true;
        bool _labelsDirty = true;
        /// <summary>
        /// Compared against Time.unscaledTime, so file polling keeps running while the game's time
        /// scale is zero.
        /// </summary>
        float _nextCfgPoll;
        /// <summary>
        /// MinValue marks that no write time has been recorded yet. The first poll only stores the
        /// stamp and does not reload.
        /// </summary>
        DateTime _cfgStamp = DateTime.MinValue;


        /// <summary>
        /// The colour-key check runs before BindConfig because binding may write BackgroundColor
        /// into the file, after which every install would look new. A fresh install has no file, so
        /// the check returns false and no migration happens.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            try { PluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch { PluginDir = null; }

            bool predatesColors = CfgFilePredatesColors();
            BindConfig();
            if (predatesColors) MigratePlateAlpha();
            HookConfig();

            if (_enabled.Value) EnsureRig();
            InstallWristPage();
            Log.LogInfo("H3UD ready. Watch this log for 'wrist menu page installed' and 'layout saved' after placing a panel by hand.");
        }

        void HookConfig()
        {
            // Every bound entry is hooked so that a change from any source, such as a config
            // manager UI, marks settings and labels for refresh. This has to come after BindConfig
            // or the entries would still be null.
            Hook(_enabled); Hook(_distance); Hook(_lift);
            Hook(_dotSize); Hook(_lagMs); Hook(_plateAlpha);
            Hook(_textColor); Hook(_accentColor); Hook(_backgroundColor);
            Hook(_yaw); Hook(_pitch); Hook(_roll); Hook(_curveRadius);
            Hook(_scanRadius);
            Hook(_onTop); Hook(_font); Hook(_vanillaSize);
            Hook(_dataHz); Hook(_reserveScanMs); Hook(_fuelScanCm);
            Hook(_compassFov); Hook(_compassMarkers);
            Hook(_markerBand); Hook(_markerOffset); Hook(_debugHeights);
            Hook(_ammoReserve);
            Hook(_healthBar);
            Hook(_horizonLock);
            Hook(_adjustGain);
            // Six matches the length of the per-part arrays and of PartTitles.
            for (int i = 0; i < 6; i++)
            {
                Hook(_partOn[i]); Hook(_partX[i]); Hook(_partY[i]); Hook(_partZ[i]);
                Hook(_partW[i]); Hook(_partH[i]);
            }
        }

        void Hook<T>(ConfigEntry<T> entry)
        {
            // A null entry is skipped, so an entry that failed to bind does not throw here.
            if (entry != null) entry.SettingChanged += OnSettingChanged;
        }

        // File still predating the colour keys means this is an upgrade install.
        bool CfgFilePredatesColors()
        {
            // A read error counts as "not an upgrade", so no migration runs.
            try
            {
                if (!File.Exists(Config.ConfigFilePath)) return false;
                string text = File.ReadAllText(Config.ConfigFilePath);
                // The search is case-insensitive and only looks for the text anywhere in the file.
                // A comment containing that word would therefore also count as present.
                return text.IndexOf("BackgroundColor", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch { return false; }
        }

        // On upgrade an overly opaque plate is reset to the shipped default.
        void MigratePlateAlpha()
        {
            // Only alpha above 0.80 is reset. For example, 0.95 becomes 0.35 and 0.60 is kept. The
            // save runs in either case so the newly bound colour keys are written to the file.
            if (_plateAlpha.Value > 0.80f) _plateAlpha.Value = 0.35f;
            Config.Save();
            Log.LogInfo("config migrated: PlateAlpha reset to the shipped 0.35 and colour keys added");
        }

        void OnSettingChanged(object sender, EventArgs e)
        {
            // Both flags are consumed in Update, so many changes in one frame lead to a single
            // apply.
            _settingsDirty = true;
            _labelsDirty = true;
        }

        void BindConfig()
        {
            // Keys and sections here are the names in the .cfg file. Renaming one makes existing
            // user values be ignored and the default used.
            _enabled = Config.Bind("1 General", "Enabled", true, "Master switch for the whole HUD.");

            _distance = Config.Bind("2 HUD", "Distance", 0.70f,
                new ConfigDescription("How far in front of the eyes the HUD floats, in metres.",
                    new AcceptableValueRange<float>(0.20f, 3.00f)));
            _lift = Config.Bind("2 HUD", "Lift", 0f,
                new ConfigDescription("Moves the whole HUD up or down relative to the eye line, in metres.",
                    new AcceptableValueRange<float>(-1.00f, 1.00f)));
            _dotSize = Config.Bind("2 HUD", "DotSize", 0.0014f,
                new ConfigDescription("Size of one dot of the dot-matrix face, in metres (0.0014 = 10 mm tall glyphs).",
                    new AcceptableValueRange<float>(0.0004f, 0.0100f)));
            _lagMs = Config.Bind("2 HUD", "LagMs", 120f,
                new ConfigDescription("How long the HUD trails behind head rotation, in milliseconds (0 = locked).",
                    new AcceptableValueRange<float>(0f, 1500f)));
            _plateAlpha = Config.Bind("2 HUD", "PlateAlpha", 0.35f,
                new ConfigDescription("Opacity of the plate behind each panel (0 = none, 1 = solid).",
                    new AcceptableValueRange<float>(0f, 1f)));
            _textColor = Config.Bind("2 HUD", "TextColor", "FFB028",
                "Values and numbers, as hex RRGGBB or AARRGGBB.");
            _accentColor = Config.Bind("2 HUD", "AccentColor", "FFB028",
                "Labels and frames, as hex RRGGBB or AARRGGBB.");
            _backgroundColor = Config.Bind("2 HUD", "BackgroundColor", "000000",
                "Plate colour behind the panels, as hex RRGGBB or AARRGGBB.");
            _onTop = Config.Bind("2 HUD", "AlwaysOnTop", true,
                "true = the HUD draws over walls and scenery, false = the world occludes it.");
            _font = Config.Bind("2 HUD", "Font", FontMode.Dots,
                "Dots = the built-in dot-matrix face, Vanilla = the game's own font.");
            _vanillaSize = Config.Bind("2 HUD", "VanillaFontSize", 0.0026f,
                new ConfigDescription("Text size used when Font = Vanilla.",
                    new AcceptableValueRange<float>(0.0005f, 0.05f)));
            _dataHz = Config.Bind("2 HUD", "RefreshHz", 30f,
                new ConfigDescription("How many times a second game data is re-read and the panels redrawn.",
                    new AcceptableValueRange<float>(1f, 60f)));
            _yaw = Config.Bind("2 HUD", "Yaw", 0f,
                new ConfigDescription("Turns the whole HUD left or right, in degrees.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            _pitch = Config.Bind("2 HUD", "Pitch", 0f,
                new ConfigDescription("Tilts the whole HUD up or down, in degrees.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            _roll = Config.Bind("2 HUD", "Roll", 0f,
                new ConfigDescription("Rotates the whole HUD around your line of sight, in degrees.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            _curveRadius = Config.Bind("2 HUD", "CurveRadius", 0.9f,
                new ConfigDescription("Wraps the HUD on a cylinder this many metres away; 0 = flat screen.",
                    new AcceptableValueRange<float>(0f, 20f)));
            _horizonLock = Config.Bind("2 HUD", "HorizonLock", false,
                "true = the HUD only follows your heading and stays level when you look up or down.");
            _adjustGain = Config.Bind("2 HUD", "AdjustGain", 0.3f,
                new ConfigDescription("How fast a panel edge follows the hand in adjust mode (1 = one to one, 0.3 = a third as fast).",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            // Stored in centimetres and divided by 100 in ResolveSettings. The same holds for
            // LevelBandCm, HeightOffsetCm and FuelScanCm.
            _scanRadius = Config.Bind("2 HUD", "ScanRadiusCm", 0f,
                new ConfigDescription("Fallback radius for counting carried ammunition; 0 = belt slots and hands only.",
                    new AcceptableValueRange<float>(0f, 250f)));

            _compassFov = Config.Bind("3 Compass", "WindowDegrees", 150f,
                new ConfigDescription("How many degrees of bearing the compass ribbon shows.",
                    new AcceptableValueRange<float>(10f, 360f)));
            _markerBand = Config.Bind("3 Compass", "LevelBandCm", 100f,
                new ConfigDescription("Objectives within this height difference count as the same floor and get no arrow, in centimetres.",
                    new AcceptableValueRange<float>(0f, 600f)));
            _markerOffset = Config.Bind("3 Compass", "HeightOffsetCm", 0f,
                new ConfigDescription("Shifts the height baseline used by the markers, in centimetres; only needed if a map's spawn points sit high or low.",
                    new AcceptableValueRange<float>(-300f, 300f)));
            _debugHeights = Config.Bind("3 Compass", "DebugHeights", false,
                "Log the marker height calculation every 30 s - only needed when an arrow points the wrong way on some map.");
            _compassMarkers = Config.Bind("3 Compass", "ShowObjectives", true,
                "Draw Take and Hold hold points (H) and supply points (S) on the compass.");

            _ammoReserve = Config.Bind("4 Ammo", "ShowReserve", true,
                "Show how much matching ammunition is left on the body (RES line).");
            _reserveScanMs = Config.Bind("4 Ammo", "ReserveScanMs", 400f,
                new ConfigDescription("How often (ms) the fallback radius sweep re-lists nearby ammunition; higher is cheaper. Ignored when ScanRadiusCm is 0.",
                    new AcceptableValueRange<float>(100f, 5000f)));
            _fuelScanCm = Config.Bind("4 Ammo", "FuelScanCm", 0f,
                new ConfigDescription("Radius (cm) the spare fuel-cell sweep looks around you; 0 = only quickbelt slots and items carried on the player.",
                    new AcceptableValueRange<float>(0f, 300f)));

            _healthBar = Config.Bind("5 Health", "ShowBar", true,
                "Draw the health gauge under the number.");

            // The offsets and sizes given here must stay equal to the default arrays in
            // ResetLayout, which lists them in the same part order.
            BindPart(PartId.Compass, "6 Compass Panel", true, 0.00f, 0.26f, 0f, 480, 40);
            BindPart(PartId.Status, "7 Status Panel", true, 0.00f, 0.22f, 0f, 210, 14);
            BindPart(PartId.Score, "8 Score Panel", true, -0.37f, -0.26f, 0f, 132, 24);
            BindPart(PartId.Ammo, "9 Ammo Panel", true, 0.36f, -0.285f, 0f, 172, 46);
            BindPart(PartId.Health, "10 Health Panel", true, -0.37f, -0.30f, 0f, 132, 26);
            BindPart(PartId.Reload, "11 Reload Panel", true, 0.00f, -0.15f, 0f, 138, 16);
        }

        void BindPart(PartId id, string section, bool on, float x, float y, float z, int w, int h)
        {
            // The enum value doubles as the index into PartTitles and the per-part arrays.
            int i = (int)id;
            string title = PartTitles[i];
            // For example, the Compass part gives the description "Show the compass panel."
            _partOn[i] = Config.Bind(section, "Enabled", on, "Show the " + title.ToLowerInvariant() + " panel.");
            _partX[i] = Config.Bind(section, "OffsetX", x,
                new ConfigDescription("Panel offset to the right of the HUD centre, in metres.", new AcceptableValueRange<float>(-2f, 2f)));
            _partY[i] = Config.Bind(section, "OffsetY", y,
                new ConfigDescription("Panel offset above the HUD centre, in metres.", new AcceptableValueRange<float>(-1.5f, 1.5f)));
            _partZ[i] = Config.Bind(section, "OffsetZ", z,
                new ConfigDescription("Panel offset away from the player, in metres.", new AcceptableValueRange<float>(-1f, 1f)));
            _partW[i] = Config.Bind(section, "WidthDots", w,
                new ConfigDescription("Panel width in dots (bigger = more room, not stretched letters).", new AcceptableValueRange<int>(24, 480)));
            _partH[i] = Config.Bind(section, "HeightDots", h,
                new ConfigDescription("Panel height in dots.", new AcceptableValueRange<int>(8, 160)));
        }


        void Update()
        {
            // Polling comes first so that a reload in this frame is applied in the same frame.
            PollConfigFile();

            // EnsureRig returns at once when a rig exists, so the rig is created only once. While
            // disabled with no rig, nothing is built.
            if (_enabled.Value) EnsureRig();
            // Settings stay pending until a rig exists. Creating the rig marks them dirty anyway,
            // so the first rig gets the current values.
            if (_rig != null && _settingsDirty)
            {
                _settingsDirty = false;
                S = ResolveSettings();
                _rig.ApplySettings(S);
                // Disabling keeps the rig and only hides it, so re-enabling does not rebuild it.
                _rig.SetVisible(_enabled.Value);
            }
            // Labels are refreshed even without a rig, since the wrist buttons exist independently
            // of the HUD.
            if (_labelsDirty)
            {
                _labelsDirty = false;
                RefreshLabels();
            }
        }

        // Hand-editing the .cfg must also update the live HUD - Awake alone would only read it at startup.
        void PollConfigFile()
        {
            if (Time.unscaledTime < _nextCfgPoll) return;
            // Checks at most once per second of real time to keep file system calls out of most
            // frames.
            _nextCfgPoll = Time.unscaledTime + 1f;
            try
            {
                DateTime stamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                if (_cfgStamp == DateTime.MinValue) { _cfgStamp = stamp; return; }
                // Config.Save from a wrist button also changes the write time. The next poll then
                // reloads the file just written, which holds the same values.
                if (stamp == _cfgStamp) return;
                _cfgStamp = stamp;
                Config.Reload();
                _settingsDirty = true;
                _labelsDirty = true;
                Log.LogInfo("config file changed, reloaded");
            }
            catch (Exception ex) { Log.LogWarning("config reload failed: " + ex.Message); }
        }

        void EnsureRig()
        {
            // Idempotent. HudRig.Create runs only while no rig is held.
            if (_rig != null) return;
            _rig = HudRig.Create();
            _settingsDirty = true;
        }

        HudSettings ResolveSettings()
        {
            HudSettings s = new HudSettings();
            s.Enabled = _enabled.Value;
            s.OnTop = _onTop.Value;
            s.VanillaFont = _font.Value == FontMode.Vanilla;
            s.CompassMarkers = _compassMarkers.Value;
            s.AmmoReserve = _ammoReserve.Value;
            s.HealthBar = _healthBar.Value;
            s.DotSize = _dotSize.Value;
            s.Distance = _distance.Value;
            s.Lift = _lift.Value;
            s.LagMs = _lagMs.Value;
            s.PlateAlpha = _plateAlpha.Value;
            s.Text = HudMath.ParseHexColor(_textColor.Value, new Color32(255, 176, 40, 255));
            s.Accent = HudMath.ParseHexColor(_accentColor.Value, new Color32(255, 176, 40, 255));
            s.Background = HudMath.ParseHexColor(_backgroundColor.Value, new Color32(0, 0, 0, 255));
            s.VanillaSize = _vanillaSize.Value;
            s.Yaw = _yaw.Value;
            s.Pitch = _pitch.Value;
            s.Roll = _roll.Value;
            s.CurveRadius = _curveRadius.Value;
            // Centimetres to metres. For example, ScanRadiusCm 150 gives 1.5.
            s.ScanRadius = _scanRadius.Value / 100f;
            s.CompassFov = _compassFov.Value;
            s.MarkerBand = _markerBand.Value / 100f;
            s.MarkerOffset = _markerOffset.Value / 100f;
            DebugHeights = _debugHeights.Value;
            // Milliseconds to seconds with a floor of 0.1. For example, 400 ms gives 0.4 s and 50
            // ms gives 0.1 s. Like FuelScanRadius, this is written straight into static HudData
            // fields instead of the snapshot.
            HudData.NearRefreshSeconds = Mathf.Max(0.1f, _reserveScanMs.Value / 1000f);
            HudData.FuelScanRadius = _fuelScanCm.Value / 100f;
            // Hertz to seconds per refresh. For example, 30 Hz gives about 0.0333 s. The Max keeps
            // a value below 1 Hz from producing a huge or infinite interval.
            s.DataInterval = 1f / Mathf.Max(1f, _dataHz.Value);
            s.HorizonLock = _horizonLock.Value;
            s.AdjustGain = _adjustGain.Value;
            s.PartOn = new bool[6];
            s.OffX = new float[6];
            s.OffY = new float[6];
            s.OffZ = new float[6];
            s.SizeW = new int[6];
            s.SizeH = new int[6];
            for (int i = 0; i < 6; i++)
            {
                // A null slot gives false here and zero for the offsets and sizes below.
                s.PartOn[i] = _partOn[i] != null && _partOn[i].Value;
                s.OffX[i] = _partX[i] != null ? _partX[i].Value : 0f;
                s.OffY[i] = _partY[i] != null ? _partY[i].Value : 0f;
                s.OffZ[i] = _partZ[i] != null ? _partZ[i].Value : 0f;
                s.SizeW[i] = _partW[i] != null ? _partW[i].Value : 0;
                s.SizeH[i] = _partH[i] != null ? _partH[i].Value : 0;
            }
            return s;
        }

        void InstallWristPage()
        {
            try
            {
                // If any Sodalite call throws, the catch leaves the remaining button fields null.
                // RefreshLabels and NewButton check for that.
                _pageMain = Sodalite.Api.WristMenuAPI.CreateSection("H3UD");
                _btnMaster = NewButton(_pageMain, "HUD", () => ToggleMaster());
                _btnLayout = NewButton(_pageMain, "Adjust panels", () => ToggleLayoutEdit());
                // These step sizes and limits mirror the config ranges, except Pitch, which is
                // held to ±90 here while the config allows ±180.
                _btnSizeDown = NewButton(_pageMain, "Size -", () => Nudge(_dotSize, -0.0001f, 0.0004f, 0.01f));
                _btnSizeUp = NewButton(_pageMain, "Size +", () => Nudge(_dotSize, 0.0001f, 0.0004f, 0.01f));
                _btnDistDown = NewButton(_pageMain, "Dist -", () => Nudge(_distance, -0.02f, 0.2f, 3f));
                _btnDistUp = NewButton(_pageMain, "Dist +", () => Nudge(_distance, 0.02f, 0.2f, 3f));
                _btnPitchDown = NewButton(_pageMain, "Pitch -", () => Nudge(_pitch, -2f, -90f, 90f));
                _btnPitchUp = NewButton(_pageMain, "Pitch +", () => Nudge(_pitch, 2f, -90f, 90f));
                _btnCurveDown = NewButton(_pageMain, "Curve -", () => NudgeCurve(-0.1f));
                _btnCurveUp = NewButton(_pageMain, "Curve +", () => NudgeCurve(0.1f));

                _pagePanels = Sodalite.Api.WristMenuAPI.CreateSection("H3UD Panels");
                for (int i = 0; i < 6; i++)
                {
                    // Copied so each lambda keeps its own index. Capturing i directly would give
                    // every button the value the loop ends with.
                    int captured = i;
                    _btnPart[captured] = NewButton(_pagePanels, PartTitles[i],
                        () => TogglePart((PartId)captured));
                }
                // The reset button is not stored because its label never changes.
                NewButton(_pagePanels, "Reset layout", () => ResetLayout());

                RefreshLabels();
                Log.LogInfo("wrist menu pages installed: H3UD + H3UD Panels");
            }
            catch (Exception ex)
            {
                Log.LogWarning("wrist menu page failed (Sodalite missing or moved?): " + ex.Message);
            }
        }

        /// <summary>
        /// Static so the static NewButton and its OnCreate callback can reach them. RefreshLabels
        /// rewrites their text from the current config values.
        /// </summary>
        static Sodalite.Api.WristMenuButton _btnMaster, _btnLayout, _btnSizeUp, _btnSizeDown;
        static Sodalite.Api.WristMenuButton _btnDistUp, _btnDistDown, _btnPitchUp, _btnPitchDown;
        static Sodalite.Api.WristMenuButton _btnCurveUp, _btnCurveDown;
        static readonly Sodalite.Api.WristMenuButton[] _btnPart = new Sodalite.Api.WristMenuButton[6];
        static Sodalite.Api.WristMenuSectionProxy _pageMain, _pagePanels;

        static Sodalite.Api.WristMenuButton NewButton(Sodalite.Api.WristMenuSectionProxy section, string label, Action onClick)
        {
            Sodalite.Api.WristMenuButton btn = new Sodalite.Api.WristMenuButton(label, Click(onClick));
            // Labels set before Sodalite builds the button object may not show, so each button
            // refreshes all labels once it is created.
            btn.OnCreate += (Sodalite.Api.WristMenuButton b, GameObject o) =>
            {
                if (Instance != null) Instance.RefreshLabels();
            };
            if (section != null) section.Buttons.Add(btn);
            return btn;
        }

        static Sodalite.ButtonClickEvent Click(Action a)
        {
            return delegate(object sender, Sodalite.ButtonClickEventArgs args)
            {
                // A failing action is logged and not rethrown, and the click sound still plays.
                try { a(); }
                catch (Exception ex) { Log.LogWarning("H3UD button failed: " + ex.Message); }
                Boop();
            };
        }

        static void Boop()
        {
            try
            {
                // Without a player body, for example outside a scene, no sound plays. Any error
                // from the game API is swallowed.
                FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
                if (body != null)
                    FistVR.SM.PlayGlobalUISound(FistVR.SM.GlobalUISound.Boop, body.transform.position);
            }
            catch { }
        }

        void ToggleMaster()
        {
            // Setting Value also fires SettingChanged. Config.Save writes the change to the file
            // at once so it survives a restart.
            _enabled.Value = !_enabled.Value;
            Config.Save();
            // Leaving adjust mode on hide prevents an invisible HUD from staying in editing state.
            if (!_enabled.Value && _rig != null) _rig.SetEditing(false);
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("HUD " + (_enabled.Value ? "shown" : "hidden") + " from the wrist menu");
        }

        void TogglePart(PartId id)
        {
            ConfigEntry<bool> e = _partOn[(int)id];
            if (e == null) return;
            e.Value = !e.Value;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo(PartTitles[(int)id] + " panel " + (e.Value ? "on" : "off"));
        }

        void ToggleFont()
        {
            _font.Value = _font.Value == FontMode.Vanilla ? FontMode.Dots : FontMode.Vanilla;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("font mode: " + _font.Value);
        }

        void Nudge(ConfigEntry<float> entry, float delta, float lo, float hi)
        {
            if (entry == null) return;
            // The result is clamped to this call's limits, not the entry's range. For example,
            // Distance 0.70 + 0.02 becomes 0.72, and at 3.00 another press stays at 3.00. A pitch
            // of 120 set in the file drops to 90 on the next Pitch press.
            entry.Value = Mathf.Clamp(entry.Value + delta, lo, hi);
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo(entry.Definition.Key + " = " + entry.Value.ToString("0.####"));
        }

        // Radii below 0.15 m snap to 0, which means a flat HUD.
        void NudgeCurve(float delta)
        {
            // Stepping down from 0.9 by 0.1 gives 0.8, …, 0.2, then 0.1. That last value is under
            // 0.15 and becomes 0, so the HUD goes flat.
            float v = Mathf.Clamp(_curveRadius.Value + delta, 0f, 20f);
            if (v < 0.15f) v = 0f;
            _curveRadius.Value = v;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("CurveRadius = " + (v <= 0f ? "off (flat)" : v.ToString("0.0") + " m"));
        }

        void ToggleLayoutEdit()
        {
            // Pressing Adjust while the HUD is disabled still creates a rig, so panels can be
            // placed.
            if (_rig == null) EnsureRig();
            if (_rig == null) return;

            if (!_rig.Editing)
            {
                _rig.SetEditing(true);
                _settingsDirty = true;
                _labelsDirty = true;
                Log.LogInfo("adjust mode on: W band = width, H band = height, MOVE box = position");
                return;
            }

            // The second press saves what was placed by hand. Only X and Y are read back from the
            // rig, so OffsetZ keeps its config value.
            for (int i = 0; i < 6; i++)
            {
                Vector3 off = _rig.OffsetOf((PartId)i);
                _partX[i].Value = off.x;
                _partY[i].Value = off.y;
                int w, h;
                _rig.SizeOf((PartId)i, out w, out h);
                // A size of zero or less from the rig leaves the stored width or height unchanged.
                if (w > 0) _partW[i].Value = w;
                if (h > 0) _partH[i].Value = h;
            }
            // Leaving edit mode comes after reading offsets and sizes, so the values read are
            // still those from the edit.
            _rig.SetEditing(false);
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;

            string summary = "";
            for (int i = 0; i < 6; i++)
                summary += "\n  " + PartTitles[i] + ": X " + _partX[i].Value.ToString("0.000") +
                    "  Y " + _partY[i].Value.ToString("0.000") +
                    "  " + _partW[i].Value + "x" + _partH[i].Value;
            Log.LogInfo("layout saved:" + summary);
        }

        void ResetLayout()
        {
            if (_rig != null) _rig.SetEditing(false);
            // Indexed in PartTitles order. These must equal the defaults passed to BindPart in
            // BindConfig.
            float[] defX = { 0f, 0f, -0.37f, 0.36f, -0.37f, 0f };
            float[] defY = { 0.26f, 0.22f, -0.26f, -0.285f, -0.30f, -0.15f };
            int[] defW = { 480, 210, 132, 172, 132, 138 };
            int[] defH = { 40, 14, 24, 46, 26, 16 };
            for (int i = 0; i < 6; i++)
            {
                _partX[i].Value = defX[i];
                _partY[i].Value = defY[i];
                _partZ[i].Value = 0f;
                _partW[i].Value = defW[i];
                _partH[i].Value = defH[i];
            }
            // Besides layout, only distance, dot size, yaw, pitch, roll and curve are reset. Lift,
            // lag, colours, fonts and the per-part Enabled flags keep their values.
            _distance.Value = 0.7f;
            _dotSize.Value = 0.0014f;
            _roll.Value = 0f;
            _yaw.Value = 0f;
            _pitch.Value = 0f;
            _curveRadius.Value = 0.9f;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("layout reset to the shipped defaults");
        }

        void RefreshLabels()
        {
            try
            {
                // Each button is null-checked because the wrist page may have failed to install or
                // only partly installed.
                if (_btnMaster != null) _btnMaster.Text = _enabled.Value ? "HUD: ON" : "HUD: OFF";
                for (int i = 0; i < 6; i++)
                {
                    if (_btnPart[i] == null) continue;
                    bool on = _partOn[i] != null && _partOn[i].Value;
                    _btnPart[i].Text = PartTitles[i] + ": " + (on ? "ON" : "OFF");
                }
                if (_btnLayout != null)
                    _btnLayout.Text = (_rig != null && _rig.Editing) ? "Finish adjust" : "Adjust panels";
                if (_btnSizeUp != null)
                    _btnSizeUp.Text = "Size + " + (_dotSize.Value * 1000f).ToString("0.0") + "mm";
                if (_btnDistUp != null)
                    _btnDistUp.Text = "Dist + " + Mathf.RoundToInt(_distance.Value * 100f) + "cm";
                if (_btnPitchUp != null)
                    _btnPitchUp.Text = "Pitch + " + Mathf.RoundToInt(_pitch.Value) + "d";
                if (_btnCurveUp != null)
                    _btnCurveUp.Text = _curveRadius.Value <= 0.01f ? "Curve + off" : "Curve + " + _curveRadius.Value.ToString("0.0") + "m";
            }
            catch (Exception ex) { Log.LogWarning("label refresh failed: " + ex.Message); }
        }

        /// <summary>
        /// The order sets which index belongs to which panel across BindPart, ResetLayout, the
        /// wrist buttons and the per-part arrays.
        /// </summary>
        static readonly string[] PartTitles = { "Compass", "Status", "Score", "Ammo", "Health", "Reload" };

        /// <summary>
        /// Bound in BindConfig and hooked in HookConfig like the other HUD entries.
        /// </summary>
        ConfigEntry<bool> _horizonLock;
        ConfigEntry<float> _adjustGain;
    }
}
