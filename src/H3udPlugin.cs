/*
 * Binds every HUD setting to the BepInEx config file, turns changes into one settings snapshot and
 * drives the HUD every frame. A setting can change through a file edit, a wrist-menu button or any
 * other writer of a config entry; in every case it only raises two dirty flags. Update then
 * rebuilds the HudSettings snapshot and the button captions at most once per frame. The file's
 * write time is checked on a timer, and the file is reloaded when that time moves. Wrist-menu
 * buttons are built through Sodalite; they edit the same entries and save the file, and the same
 * dirty path applies the change. Per-panel values live in seven-slot arrays indexed by the integer
 * value of PartId.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using FistVR;
using Sodalite.Api;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Loads only inside the game process named in the attribute below and requires Sodalite as a
    /// hard dependency, because InstallWristPage builds its pages through the Sodalite wrist-menu
    /// API.
    /// </summary>
    [BepInPlugin(Guid, "H3UD", "1.1.3")]
    [BepInProcess("h3vr.exe")]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.HardDependency)]
    public class H3udPlugin : BaseUnityPlugin
    {
        public const string Guid = "Dravirix.H3UD";

        /// <summary>
        /// Set in Awake; static button delegates and the OnCreate hook reach the live plugin
        /// through it, and the OnCreate hook skips the caption refresh while it is still null.
        /// </summary>
        public static H3udPlugin Instance;
        /// <summary>
        /// Folder holding the plugin assembly, or null when the location lookup throws during
        /// Awake.
        /// </summary>
        public static string PluginDir;
        /// <summary>
        /// Static copy of the plugin logger so static helpers such as Click and NewButton can write
        /// warnings.
        /// </summary>
        public static ManualLogSource Log;

        // -------- config entries --------
        private readonly ConfigEntry<bool>[] _partOn = new ConfigEntry<bool>[7];
        private readonly ConfigEntry<float>[] _partX = new ConfigEntry<float>[7];
        private readonly ConfigEntry<float>[] _partY = new ConfigEntry<float>[7];
        private readonly ConfigEntry<float>[] _partZ = new ConfigEntry<float>[7];
        private readonly ConfigEntry<int>[] _partW = new ConfigEntry<int>[7];
        private readonly ConfigEntry<int>[] _partH = new ConfigEntry<int>[7];

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _dotSize;
        private ConfigEntry<float> _distance;
        private ConfigEntry<float> _lift;
        private ConfigEntry<float> _lagMs;
        private ConfigEntry<float> _plateAlpha;
        private ConfigEntry<string> _textColor;
        private ConfigEntry<string> _accentColor;
        private ConfigEntry<string> _backgroundColor;
        private ConfigEntry<bool> _onTop;
        private ConfigEntry<FontMode> _font;
        private ConfigEntry<float> _vanillaSize;
        private ConfigEntry<float> _yaw;
        private ConfigEntry<float> _pitch;
        private ConfigEntry<float> _roll;
        private ConfigEntry<float> _curveRadius;
        /// <summary>
        /// The centimetre entries in this block are divided by 100 in ResolveSettings before
        /// anything uses them.
        /// </summary>
        private ConfigEntry<float> _scanRadius;
        private ConfigEntry<bool> _horizonLock;
        private ConfigEntry<bool> _hitShow;
        private ConfigEntry<string> _hitColor;
        private ConfigEntry<string> _hitKillColor;
        private ConfigEntry<float> _hitSizeCm;
        private ConfigEntry<float> _hitLifeMs;
        private ConfigEntry<bool> _vanillaHealth;
        private ConfigEntry<float> _grenNearCm;
        private ConfigEntry<float> _grenDangerCm;
        private ConfigEntry<int> _grenIcon;
        private ConfigEntry<float> _hitSosigScanMs;
        private ConfigEntry<float> _grenScanMs;
        private ConfigEntry<float> _cfgPollSeconds;
        private ConfigEntry<float> _slotScanMs;
        private ConfigEntry<float> _fuelScanMs;
        private ConfigEntry<bool> _perfLog;
        private ConfigEntry<string> _grenColor;
        private ConfigEntry<string> _grenDangerColor;
        private ConfigEntry<float> _adjustGain;

        private ConfigEntry<float> _compassFov;
        private ConfigEntry<bool> _compassMarkers;
        private ConfigEntry<float> _markerBand;
        private ConfigEntry<float> _markerOffset;
        /// <summary>
        /// Static copy of the DebugHeights entry, refreshed only when ResolveSettings runs, so a
        /// change is seen only after the next settings rebuild.
        /// </summary>
        internal static bool DebugHeights;
        private ConfigEntry<bool> _debugHeights;
        private ConfigEntry<bool> _ammoReserve;
        private ConfigEntry<float> _reserveScanMs;
        private ConfigEntry<float> _fuelScanCm;
        private ConfigEntry<bool> _healthBar;

        /// <summary>
        /// Redraw rate in hertz; ResolveSettings turns it into a period in seconds.
        /// </summary>
        private ConfigEntry<float> _dataHz;

        /// <summary>
        /// Created lazily by EnsureRig and never destroyed here; turning the HUD off only hides it.
        /// </summary>
        private HudRig _rig;
        /// <summary>
        /// Latest snapshot from ResolveSettings, replaced as a whole object on each rebuild; it
        /// stays null until a rig exists and the first dirty Update has run.
        /// </summary>
        internal static HudSettings S;
        /// <summary>
        /// Unscaled time of the next file check; starting at zero makes the very first Update check
        /// at once.
        /// </summary>
        private float _nextCfgPoll;
        /// <summary>
        /// Both flags start true so the first Update with a rig pushes a full snapshot and writes
        /// every caption even before anything changes.
        /// </summary>
        private bool _settingsDirty = true;
        private bool _labelsDirty = true;
        /// <summary>
        /// Keeps a failing vanilla health bar toggle to a single error line instead of one per
        /// frame.
        /// </summary>
        private bool _vanillaHealthReported;

        // -------- wrist menu pages --------
        private static WristMenuSectionProxy _pageMain;
        /// <summary>
        /// Wrist-menu objects are static and stay null when InstallWristPage fails, which is why
        /// RefreshLabels checks each button before use.
        /// </summary>
        private static WristMenuSectionProxy _pagePanels;
        private static WristMenuButton _btnMaster, _btnLayout, _btnHorizon, _btnHit;
        private static WristMenuButton _btnSizeUp, _btnSizeDown, _btnDistUp, _btnDistDown;
        private static WristMenuButton _btnPitchUp, _btnPitchDown, _btnCurveUp, _btnCurveDown;
        /// <summary>
        /// Panel toggle buttons, in the same index order as _partOn and PartTitles.
        /// </summary>
        private static readonly WristMenuButton[] _btnPart = new WristMenuButton[7];
        /// <summary>
        /// Display names per PartId index, used for button captions, entry descriptions and log
        /// lines.
        /// </summary>
        private static readonly string[] PartTitles = new string[] { "Compass", "Status", "Score", "Ammo", "Health", "Reload", "Grenades" };

        // -------- config file auto-reload --------
        private DateTime _cfgStamp = DateTime.MinValue;

        /// <summary>
        /// Order matters: entries must be bound before HookConfig subscribes to them and before
        /// InstallWristPage builds captions from their values. The rig is built here only when the
        /// HUD starts enabled; otherwise Update builds it the first time Enabled is true.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // A throw from the assembly location lookup leaves PluginDir null instead of stopping
            // Awake.
            try { PluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch { PluginDir = null; }

            BindConfig();
            HookConfig();
            if (_enabled.Value) EnsureRig();
            InstallWristPage();
            Log.LogInfo("H3UD ready. Watch this log for 'wrist menu page installed' and 'layout saved' after placing a panel by hand.");
        }

        /// <summary>
        /// Subscribes every bound entry to one handler, so a new setting needs both a Bind and a
        /// Hook call; without the Hook, edits to it reach the rig only when some other setting
        /// changes.
        /// </summary>
        private void HookConfig()
        {
            Hook(_enabled); Hook(_distance); Hook(_lift); Hook(_dotSize); Hook(_lagMs); Hook(_plateAlpha);
            Hook(_textColor); Hook(_accentColor); Hook(_backgroundColor);
            Hook(_yaw); Hook(_pitch); Hook(_roll); Hook(_curveRadius); Hook(_scanRadius);
            Hook(_onTop); Hook(_font); Hook(_vanillaSize); Hook(_dataHz);
            Hook(_reserveScanMs); Hook(_fuelScanCm);
            Hook(_compassFov); Hook(_compassMarkers); Hook(_markerBand); Hook(_markerOffset); Hook(_debugHeights); Hook(_ammoReserve);
            Hook(_healthBar);
            Hook(_horizonLock);
            Hook(_adjustGain);
            Hook(_hitShow); Hook(_hitColor); Hook(_hitKillColor); Hook(_hitSizeCm); Hook(_hitLifeMs); Hook(_vanillaHealth); Hook(_grenNearCm); Hook(_grenDangerCm); Hook(_grenIcon);
            Hook(_grenColor); Hook(_grenDangerColor);
            Hook(_hitSosigScanMs); Hook(_grenScanMs); Hook(_cfgPollSeconds);
            Hook(_slotScanMs); Hook(_fuelScanMs); Hook(_perfLog);
            // Hooks all six per-panel entries for each of the seven slots.
            for (int i = 0; i < 7; i++) { Hook(_partOn[i]); Hook(_partX[i]); Hook(_partY[i]); Hook(_partZ[i]); Hook(_partW[i]); Hook(_partH[i]); }
        }

        /// <summary>
        /// Null entries are skipped, so a Hook call for a slot that was never bound does nothing.
        /// </summary>
        private void Hook<T>(ConfigEntry<T> entry)
        {
            if (entry != null) entry.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Only marks work to do; the rebuild waits for Update, so a reload that raises many
        /// SettingChanged events in a row still costs a single ResolveSettings.
        /// </summary>
        private void OnSettingChanged(object sender, EventArgs e)
        {
            _settingsDirty = true;
            _labelsDirty = true;
        }

        /// <summary>
        /// Section names carry numbers so they sort in that order in the file; the
        /// AcceptableValueRange limits are what BepInEx clamps values to, while the wrist-menu
        /// Nudge calls apply their own bounds on top.
        /// </summary>
        private void BindConfig()
        {
            _enabled = Config.Bind("1 General", "Enabled", true, "Master switch for the whole HUD.");

            _distance = Config.Bind("2 HUD", "Distance", 0.7f, new ConfigDescription("How far in front of the eyes the HUD floats, in metres.", new AcceptableValueRange<float>(0.2f, 3.0f)));
            _lift = Config.Bind("2 HUD", "Lift", 0.0f, new ConfigDescription("Moves the whole HUD up or down relative to the eye line, in metres.", new AcceptableValueRange<float>(-1.0f, 1.0f)));
            _dotSize = Config.Bind("2 HUD", "DotSize", 0.0014f, new ConfigDescription("Size of one dot of the dot-matrix face, in metres (0.0014 = 10 mm tall glyphs).", new AcceptableValueRange<float>(0.0004f, 0.010f)));
            _lagMs = Config.Bind("2 HUD", "LagMs", 120f, new ConfigDescription("How long the HUD trails behind head rotation, in milliseconds (0 = locked).", new AcceptableValueRange<float>(0f, 1500f)));
            _plateAlpha = Config.Bind("2 HUD", "PlateAlpha", 0.35f, new ConfigDescription("Opacity of the plate behind each panel (0 = none, 1 = solid).", new AcceptableValueRange<float>(0f, 1f)));
            _textColor = Config.Bind("2 HUD", "TextColor", "FFB028", "Values and numbers, as hex RRGGBB or AARRGGBB.");
            _accentColor = Config.Bind("2 HUD", "AccentColor", "FFB028", "Labels and frames, as hex RRGGBB or AARRGGBB.");
            _backgroundColor = Config.Bind("2 HUD", "BackgroundColor", "000000", "Plate colour behind the panels, as hex RRGGBB or AARRGGBB.");
            _onTop = Config.Bind("2 HUD", "AlwaysOnTop", true, "true = the HUD draws over walls and scenery, false = the world occludes it.");
            _font = Config.Bind("2 HUD", "Font", FontMode.Dots, "Dots = the built-in dot-matrix face, Vanilla = the game's own font.");
            _vanillaSize = Config.Bind("2 HUD", "VanillaFontSize", 0.0026f, new ConfigDescription("Text size used when Font = Vanilla.", new AcceptableValueRange<float>(0.0005f, 0.05f)));
            _dataHz = Config.Bind("2 HUD", "RefreshHz", 20f, new ConfigDescription("How many times a second game data is re-read and the panels redrawn.", new AcceptableValueRange<float>(1f, 60f)));
            _yaw = Config.Bind("2 HUD", "Yaw", 0f, new ConfigDescription("Turns the whole HUD left or right, in degrees.", new AcceptableValueRange<float>(-180f, 180f)));
            _pitch = Config.Bind("2 HUD", "Pitch", 0f, new ConfigDescription("Tilts the whole HUD up or down, in degrees.", new AcceptableValueRange<float>(-180f, 180f)));
            _roll = Config.Bind("2 HUD", "Roll", 0f, new ConfigDescription("Rotates the whole HUD around your line of sight, in degrees.", new AcceptableValueRange<float>(-180f, 180f)));
            _curveRadius = Config.Bind("2 HUD", "CurveRadius", 0.9f, new ConfigDescription("Wraps the HUD on a cylinder this many metres away; 0 = flat screen.", new AcceptableValueRange<float>(0f, 20f)));

            _horizonLock = Config.Bind("2 HUD", "HorizonLock", false, "true = the HUD only follows your heading and stays level when you look up or down.");

            // 12 Hitmarkers
            _hitShow = Config.Bind("12 Hitmarkers", "Show", true, "Draw an X where your bullet lands on a sosig or an encryption node.");
            _hitColor = Config.Bind("12 Hitmarkers", "HitColor", "FFFFFF", "Colour of a normal hit, as hex RRGGBB or AARRGGBB.");
            _hitKillColor = Config.Bind("12 Hitmarkers", "KillColor", "FF4A40", "Colour of the hit that kills a sosig or breaks an encryption node, as hex.");
            _hitSizeCm = Config.Bind("12 Hitmarkers", "SizeCm", 2f, new ConfigDescription("Width of the X, in centimetres.", new AcceptableValueRange<float>(1f, 20f)));
            _hitSosigScanMs = Config.Bind("12 Hitmarkers", "SosigScanMs", 1000f, new ConfigDescription("How often the sosig list is re-read, in milliseconds. A lower value notices a sosig that just walked in sooner; the hit itself is always seen on the frame it lands.", new AcceptableValueRange<float>(200f, 5000f)));
            _hitLifeMs = Config.Bind("12 Hitmarkers", "LifetimeMs", 400f, new ConfigDescription("How long the X stays on screen, in milliseconds.", new AcceptableValueRange<float>(100f, 2000f)));

            // 16 Performance
            _cfgPollSeconds = Config.Bind("16 Performance", "ConfigPollSeconds", 3f, new ConfigDescription("How often the .cfg file is checked for edits, in seconds. Every check touches the disk, so this is a hitch budget as much as a convenience.", new AcceptableValueRange<float>(1f, 30f)));
            _slotScanMs = Config.Bind("16 Performance", "SlotScanMs", 2000f, new ConfigDescription("How often the quickbelt slot list is re-read, in milliseconds.", new AcceptableValueRange<float>(500f, 10000f)));
            _perfLog = Config.Bind("16 Performance", "Diagnostics", false, "Log one timing line every five seconds: how often each scene query ran, how long it took and how much it found. Turn this on when reporting a stutter.");
            _fuelScanMs = Config.Bind("16 Performance", "FuelScanMs", 2000f, new ConfigDescription("How often a fuel gun's spare cells are looked for, in milliseconds.", new AcceptableValueRange<float>(500f, 10000f)));

            // 13 Vanilla
            _vanillaHealth = Config.Bind("13 Vanilla", "ShowHealthBar", false, "Show the game's own health bar floating above your head. Off by default, the HUD draws its own.");

            // 15 Grenade Alert
            _grenNearCm = Config.Bind("15 Grenade Alert", "NearCm", 800f, new ConfigDescription("A lit grenade closer than this, in centimetres, gets a marker.", new AcceptableValueRange<float>(100f, 3000f)));
            _grenDangerCm = Config.Bind("15 Grenade Alert", "DangerCm", 250f, new ConfigDescription("Closer than this the marker turns red and blinks.", new AcceptableValueRange<float>(50f, 1500f)));
            _grenScanMs = Config.Bind("15 Grenade Alert", "ScanMs", 200f, new ConfigDescription("Delay between grenade scans, in milliseconds. The three kinds of object are scanned one per turn, so a fresh grenade shows up within about three of these.", new AcceptableValueRange<float>(50f, 2000f)));
            _grenIcon = Config.Bind("15 Grenade Alert", "IconDots", 4, new ConfigDescription("Radius of the grenade marker in dots: 1 is a single dot, 2 the diamond the compass uses for a node, 4 the default.", new AcceptableValueRange<int>(1, 12)));
            _grenColor = Config.Bind("15 Grenade Alert", "MarkerColor", "FFFFFF", "Colour of a grenade marker that is still far enough, as hex RRGGBB or AARRGGBB.");
            _grenDangerColor = Config.Bind("15 Grenade Alert", "DangerColor", "FF4A40", "Colour of the marker once the grenade is too close, as hex.");
            // Bound among the later sections but still filed under 2 HUD; the section string, not
            // the call order, decides where an entry sits in the file.
            _adjustGain = Config.Bind("2 HUD", "AdjustGain", 0.3f, new ConfigDescription("How fast a panel edge follows the hand in adjust mode (1 = one to one, 0.3 = a third as fast).", new AcceptableValueRange<float>(0.05f, 2f)));
            _scanRadius = Config.Bind("2 HUD", "ScanRadiusCm", 0f, new ConfigDescription("Fallback radius for counting carried ammunition; 0 = belt slots and hands only.", new AcceptableValueRange<float>(0f, 250f)));

            _compassFov = Config.Bind("3 Compass", "WindowDegrees", 150f, new ConfigDescription("How many degrees of bearing the compass ribbon shows.", new AcceptableValueRange<float>(10f, 360f)));
            _markerBand = Config.Bind("3 Compass", "LevelBandCm", 100f, new ConfigDescription("Objectives within this height difference count as the same floor and get no arrow, in centimetres.", new AcceptableValueRange<float>(0f, 600f)));
            _markerOffset = Config.Bind("3 Compass", "HeightOffsetCm", 0f, new ConfigDescription("Shifts the height baseline used by the markers, in centimetres; only needed if a map's spawn points sit high or low.", new AcceptableValueRange<float>(-300f, 300f)));
            _debugHeights = Config.Bind("3 Compass", "DebugHeights", false, "Log the marker height calculation every 30 s - only needed when an arrow points the wrong way on some map.");
            _compassMarkers = Config.Bind("3 Compass", "ShowObjectives", true, "Draw Take and Hold hold points (H) and supply points (S) on the compass.");
            _ammoReserve = Config.Bind("4 Ammo", "ShowReserve", true, "Show how much matching ammunition is left on the body (RES line).");
            _reserveScanMs = Config.Bind("4 Ammo", "ReserveScanMs", 400f, new ConfigDescription("How often (ms) the fallback radius sweep re-lists nearby ammunition; higher is cheaper. Ignored when ScanRadiusCm is 0.", new AcceptableValueRange<float>(100f, 5000f)));
            _fuelScanCm = Config.Bind("4 Ammo", "FuelScanCm", 0f, new ConfigDescription("Radius (cm) the spare fuel-cell sweep looks around you; 0 = only quickbelt slots and items carried on the player.", new AcceptableValueRange<float>(0f, 300f)));
            _healthBar = Config.Bind("5 Health", "ShowBar", true, "Draw the health gauge under the number.");

            // Each call binds one panel's six entries into slot (int)id; these defaults seed the
            // file, while ResetLayout carries its own table of values.
            BindPart(PartId.Compass, "6 Compass Panel", true, 0.00f, 0.26f, 0f, 480, 40);
            BindPart(PartId.Status, "7 Status Panel", true, 0.00f, 0.20f, 0f, 210, 28);
            BindPart(PartId.Score, "8 Score Panel", true, -0.37f, -0.26f, 0f, 132, 24);
            BindPart(PartId.Ammo, "9 Ammo Panel", true, 0.36f, -0.285f, 0f, 172, 46);
            BindPart(PartId.Health, "10 Health Panel", true, -0.37f, -0.30f, 0f, 132, 26);
            BindPart(PartId.Reload, "11 Reload Panel", true, 0.00f, -0.15f, 0f, 138, 16);
            BindPart(PartId.Grenades, "14 Grenades Panel", true, 0.00f, 0.02f, 0f, 240, 160);
        }

        /// <summary>
        /// Fills slot (int)id of all six arrays under one section, so every panel shares the same
        /// key names and only the section tells them apart.
        /// </summary>
        private void BindPart(PartId id, string section, bool on, float x, float y, float z, int w, int h)
        {
            int i = (int)id;
            string title = PartTitles[i];
            _partOn[i] = Config.Bind(section, "Enabled", on, "Show the " + title.ToLowerInvariant() + " panel.");
            _partX[i] = Config.Bind(section, "OffsetX", x, new ConfigDescription("Panel offset to the right of the HUD centre, in metres.", new AcceptableValueRange<float>(-2f, 2f)));
            _partY[i] = Config.Bind(section, "OffsetY", y, new ConfigDescription("Panel offset above the HUD centre, in metres.", new AcceptableValueRange<float>(-1.5f, 1.5f)));
            _partZ[i] = Config.Bind(section, "OffsetZ", z, new ConfigDescription("Panel offset away from the player, in metres.", new AcceptableValueRange<float>(-1f, 1f)));
            _partW[i] = Config.Bind(section, "WidthDots", w, new ConfigDescription("Panel width in dots (bigger = more room, not stretched letters).", new AcceptableValueRange<int>(HudPart.MinW, HudPart.MaxW)));
            _partH[i] = Config.Bind(section, "HeightDots", h, new ConfigDescription("Panel height in dots.", new AcceptableValueRange<int>(HudPart.MinH, HudPart.MaxH)));
        }

        // ---------------- main loop ----------------

        private void Update()
        {
            // Runs in a fixed order: the file check comes first so a reload's dirty flags are
            // handled in this same frame, and EnsureRig comes before the rebuild so a freshly
            // created rig gets its settings immediately.
            PollConfigFile();

            // The rig is only ever created here or on demand by ToggleLayoutEdit; when Enabled
            // goes false it stays and is hidden through SetVisible below.
            if (_enabled.Value) EnsureRig();

            // Without a rig the dirty flag stays set, so the first frame that has one still
            // performs the rebuild.
            if (_rig != null && _settingsDirty)
            {
                // Cleared before resolving, so a SettingChanged raised during the rebuild queues
                // another pass for the next frame.
                _settingsDirty = false;
                // ResolveSettings also writes scan intervals into other static classes, so those
                // change only on a rebuild.
                S = ResolveSettings();
                _rig.ApplySettings(S);
                _rig.SetVisible(_enabled.Value);
            }

            // Captions update independently of the rig, so buttons stay correct while the HUD is
            // off.
            if (_labelsDirty)
            {
                _labelsDirty = false;
                RefreshLabels();
            }

            // Runs every frame rather than on change, so a player body that appears later still
            // gets its bar set.
            ApplyVanillaHealthBar();

            // Grenade look, threat scanning and hit markers are pushed every frame, not only on
            // rebuild, with the colour strings parsed each time; the Color32 given with each
            // string matches that entry's own default.
            GrenadePart.SetLook(HudMath.ParseHexColor(_grenColor.Value, new Color32(255, 255, 255, 255)), HudMath.ParseHexColor(_grenDangerColor.Value, new Color32(255, 74, 64, 255)), _grenIcon.Value);

            // Threat scanning is switched off whenever either the HUD or the grenade panel is off.
            ThreatReader.Configure(_enabled.Value && _partOn[(int)PartId.Grenades].Value, _grenNearCm.Value, _grenDangerCm.Value);
            ThreatReader.Refresh();

            // Hit markers follow the Show entry and the master switch but not the rig, so they are
            // configured even before a rig exists.
            HitMarks.Configure(_hitShow.Value && _enabled.Value,
                HudMath.ParseHexColor(_hitColor.Value, new Color32(255, 255, 255, 255)),
                HudMath.ParseHexColor(_hitKillColor.Value, new Color32(255, 74, 64, 255)),
                _hitSizeCm.Value, _hitLifeMs.Value);
            HitMarks.Tick();
        }

        /// <summary>
        /// Writes the bar's active state only when it differs from ShowHealthBar, so an unchanged
        /// frame costs two reads; it returns quietly while no body or bar exists.
        /// </summary>
        private void ApplyVanillaHealthBar()
        {
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (body == null) return;
                GameObject bar = body.HealthBar;
                if (bar == null) return;
                bool want = _vanillaHealth.Value;
                if (bar.activeSelf != want) bar.SetActive(want);
            }
            catch (Exception ex)
            {
                // The first failure is logged with its exception type and message; later ones are
                // dropped so a lasting error cannot flood the log every frame.
                if (!_vanillaHealthReported) { _vanillaHealthReported = true; Log.LogError("vanilla health bar toggle failed: " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Uses unscaled time, so the check interval holds even when game time is slowed or paused.
        /// </summary>
        private void PollConfigFile()
        {
            if (Time.unscaledTime < _nextCfgPoll) return;
            // The one-second floor matches the entry's minimum; with ConfigPollSeconds at 3 and a
            // check at t = 10, the next check is at t = 13.
            _nextCfgPoll = Time.unscaledTime + Mathf.Max(1f, _cfgPollSeconds.Value);
            try
            {
                DateTime w = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                // The first successful check only records the stamp, so the file as loaded at
                // startup is not reloaded.
                if (_cfgStamp == DateTime.MinValue) { _cfgStamp = w; return; }
                if (w == _cfgStamp) return;
                // Any change of the stamp, even to an earlier time, counts as an edit; a
                // Config.Save from a wrist button also moves it, so the following check re-reads
                // the file just written.
                _cfgStamp = w;
                Config.Reload();
                // Because the file check runs before the dirty branch in Update, the reloaded
                // values reach the rig in this same frame.
                _settingsDirty = true;
                _labelsDirty = true;
                Log.LogInfo("config file changed, reloaded");
            }
            catch (Exception ex)
            {
                // If reading the write time throws, the stamp is unchanged and the next check
                // retries; if Reload throws, the stamp was already updated, so that edit is not
                // retried until the file changes again.
                Log.LogWarning("config reload failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the rig once; marking settings dirty makes Update's rebuild configure it, since
        /// HudRig.Create takes no settings.
        /// </summary>
        private void EnsureRig()
        {
            if (_rig != null) return;
            _rig = HudRig.Create();
            _settingsDirty = true;
        }

        /// <summary>
        /// Builds a fresh HudSettings from the current entry values, converting centimetres to
        /// metres and milliseconds to seconds. As a side effect it pushes scan intervals and flags
        /// into HudData, HitMarks, ThreatReader, Perf and DebugHeights. It runs only from Update's
        /// dirty branch, so those statics keep their previous values while no rig exists.
        /// </summary>
        private HudSettings ResolveSettings()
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
            // Centimetre entries are divided by 100: ScanRadiusCm 250 becomes 2.5 m, and 0 stays
            // 0.
            s.ScanRadius = _scanRadius.Value / 100f;
            s.CompassFov = _compassFov.Value;
            s.MarkerBand = _markerBand.Value / 100f;
            s.MarkerOffset = _markerOffset.Value / 100f;
            DebugHeights = _debugHeights.Value;
            // Millisecond entries become seconds with a floor; ReserveScanMs 400 gives 0.4 s, and
            // each floor equals that entry's range minimum in seconds.
            HudData.NearRefreshSeconds = Mathf.Max(0.1f, _reserveScanMs.Value / 1000f);
            HudData.SlotScanSeconds = Mathf.Max(0.5f, _slotScanMs.Value / 1000f);
            HudData.FuelScanSeconds = Mathf.Max(0.5f, _fuelScanMs.Value / 1000f);
            HitMarks.SosigRefreshSeconds = Mathf.Max(0.2f, _hitSosigScanMs.Value / 1000f);
            Perf.Enabled = _perfLog.Value;
            ThreatReader.ScanSeconds = Mathf.Max(0.05f, _grenScanMs.Value / 1000f);
            HudData.FuelScanRadius = _fuelScanCm.Value / 100f;
            // The refresh rate becomes a period: 20 Hz gives 0.05 s, and the Max keeps zero out of
            // the division.
            s.DataInterval = 1f / Mathf.Max(1f, _dataHz.Value);
            s.HorizonLock = _horizonLock.Value;
            s.AdjustGain = _adjustGain.Value;
            // New arrays on every call, so a snapshot already handed to the rig is never altered
            // by a later rebuild.
            s.PartOn = new bool[7];
            s.OffX = new float[7];
            s.OffY = new float[7];
            s.OffZ = new float[7];
            s.SizeW = new int[7];
            s.SizeH = new int[7];
            for (int i = 0; i < 7; i++)
            {
                // The null checks let a slot that BindPart never filled come through as off, with
                // zero offsets and sizes, instead of throwing.
                s.PartOn[i] = _partOn[i] != null && _partOn[i].Value;
                s.OffX[i] = _partX[i] != null ? _partX[i].Value : 0f;
                s.OffY[i] = _partY[i] != null ? _partY[i].Value : 0f;
                s.OffZ[i] = _partZ[i] != null ? _partZ[i].Value : 0f;
                s.SizeW[i] = _partW[i] != null ? _partW[i].Value : 0;
                s.SizeH[i] = _partH[i] != null ? _partH[i].Value : 0;
            }
            return s;
        }

        // ---------------- wrist menu ----------------

        private void InstallWristPage()
        {
            // Builds two Sodalite sections, a main page and a panel page; any exception is logged
            // and leaves the remaining button fields null, which RefreshLabels checks.
            try
            {
                _pageMain = WristMenuAPI.CreateSection("H3UD");
                _btnMaster = NewButton(_pageMain, "HUD", delegate { ToggleMaster(); });
                _btnHorizon = NewButton(_pageMain, "Horizon lock", delegate { ToggleHorizonLock(); });
                _btnLayout = NewButton(_pageMain, "Adjust panels", delegate { ToggleLayoutEdit(); });
                // Size steps the dot size by 0.1 mm within the DotSize range; Dist steps by 2 cm
                // between 0.2 and 3 m.
                _btnSizeDown = NewButton(_pageMain, "Size -", delegate { Nudge(_dotSize, -0.0001f, 0.0004f, 0.010f); });
                _btnSizeUp = NewButton(_pageMain, "Size +", delegate { Nudge(_dotSize, 0.0001f, 0.0004f, 0.010f); });
                _btnDistDown = NewButton(_pageMain, "Dist -", delegate { Nudge(_distance, -0.02f, 0.2f, 3f); });
                _btnDistUp = NewButton(_pageMain, "Dist +", delegate { Nudge(_distance, 0.02f, 0.2f, 3f); });
                // Pitch buttons clamp to ±90 degrees, narrower than the entry's own range: from a
                // file value of 120, one Pitch - press gives 90.
                _btnPitchDown = NewButton(_pageMain, "Pitch -", delegate { Nudge(_pitch, -2f, -90f, 90f); });
                _btnPitchUp = NewButton(_pageMain, "Pitch +", delegate { Nudge(_pitch, 2f, -90f, 90f); });
                _btnCurveDown = NewButton(_pageMain, "Curve -", delegate { NudgeCurve(-0.1f); });
                _btnCurveUp = NewButton(_pageMain, "Curve +", delegate { NudgeCurve(0.1f); });
                NewButton(_pageMain, "Font", delegate { ToggleFont(); });

                _pagePanels = WristMenuAPI.CreateSection("H3UD Panels");
                for (int i = 0; i < 7; i++)
                {
                    // Copied per iteration because a C# for-loop shares one variable among all its
                    // closures; without the copy every panel button would use index 7 and fail.
                    int captured = i;
                    _btnPart[captured] = NewButton(_pagePanels, PartTitles[i], delegate { TogglePart((PartId)captured); });
                }
                _btnHit = NewButton(_pagePanels, "Hitmarkers", delegate { ToggleHitMarkers(); });
                // The reset button is not stored in a field because its caption never changes.
                NewButton(_pagePanels, "Reset layout", delegate { ResetLayout(); });

                RefreshLabels();
                Log.LogInfo("wrist menu pages installed: H3UD + H3UD Panels");
            }
            catch (Exception ex)
            {
                Log.LogWarning("wrist menu page failed (Sodalite missing or moved?): " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps the action with Click and, each time OnCreate fires, refreshes every caption
        /// through Instance, since this method is static and has no plugin reference of its own.
        /// </summary>
        private static WristMenuButton NewButton(WristMenuSectionProxy section, string label, Action onClick)
        {
            WristMenuButton btn = new WristMenuButton(label, Click(onClick));
            btn.OnCreate += delegate(WristMenuButton b, GameObject obj) { if (Instance != null) Instance.RefreshLabels(); };
            if (section != null) section.Buttons.Add(btn);
            return btn;
        }

        /// <summary>
        /// Every click plays the boop sound, even when the action threw; the exception is logged as
        /// a warning instead of escaping into the menu's event.
        /// </summary>
        private static Sodalite.ButtonClickEvent Click(Action a)
        {
            return delegate(object sender, Sodalite.ButtonClickEventArgs args) { try { a(); } catch (Exception ex) { Log.LogWarning("H3UD button failed: " + ex.Message); } Boop(); };
        }

        /// <summary>
        /// All exceptions are swallowed, so a sound failure never turns a working click into a
        /// failed one.
        /// </summary>
        private static void Boop()
        {
            try
            {
                FVRPlayerBody local = GM.CurrentPlayerBody;
                if (local != null) SM.PlayGlobalUISound(SM.GlobalUISound.Boop, local.transform.position);
            }
            catch { }
        }

        /// <summary>
        /// Assigning Value raises SettingChanged, so OnSettingChanged marks the flags as well.
        /// Switching off also ends adjust mode on an existing rig; switching back on relies on
        /// Update to create or show the rig.
        /// </summary>
        private void ToggleMaster()
        {
            _enabled.Value = !_enabled.Value;
            Config.Save();
            if (!_enabled.Value && _rig != null) _rig.SetEditing(false);
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("HUD " + (_enabled.Value ? "shown" : "hidden") + " from the wrist menu");
        }

        /// <summary>
        /// No HudSettings field reads the Show entry; the new state reaches HitMarks here at once
        /// and again through Update's per-frame Configure.
        /// </summary>
        private void ToggleHitMarkers()
        {
            _hitShow.Value = !_hitShow.Value;
            Config.Save();
            _labelsDirty = true;
            HitMarks.Configure(_hitShow.Value && _enabled.Value,
                HudMath.ParseHexColor(_hitColor.Value, new Color32(255, 255, 255, 255)),
                HudMath.ParseHexColor(_hitKillColor.Value, new Color32(255, 74, 64, 255)),
                _hitSizeCm.Value, _hitLifeMs.Value);
            Log.LogInfo("hit markers " + (_hitShow.Value ? "on" : "off") + " from the wrist menu");
        }

        private void ToggleHorizonLock()
        {
            _horizonLock.Value = !_horizonLock.Value;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("horizon lock " + (_horizonLock.Value ? "on" : "off") + " from the wrist menu");
        }

        /// <summary>
        /// Returns without change for a slot that was never bound.
        /// </summary>
        private void TogglePart(PartId id)
        {
            ConfigEntry<bool> entry = _partOn[(int)id];
            if (entry == null) return;
            entry.Value = !entry.Value;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo(PartTitles[(int)id] + " panel " + (entry.Value ? "on" : "off"));
        }

        private void ToggleFont()
        {
            _font.Value = _font.Value == FontMode.Vanilla ? FontMode.Dots : FontMode.Vanilla;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("font mode: " + _font.Value);
        }

        /// <summary>
        /// Adds delta, clamps to the caller's bounds and saves at once; Dist + at 2.99 m gives
        /// 3.01, clamped to 3. The log shows the entry key with up to four decimals.
        /// </summary>
        private void Nudge(ConfigEntry<float> entry, float delta, float lo, float hi)
        {
            if (entry == null) return;
            entry.Value = Mathf.Clamp(entry.Value + delta, lo, hi);
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo(entry.Definition.Key + " = " + entry.Value.ToString("0.####"));
        }

        /// <summary>
        /// Results under 0.15 m snap to 0, which means a flat HUD: from 0.2, Curve - gives 0.1,
        /// which then becomes 0.
        /// </summary>
        private void NudgeCurve(float delta)
        {
            float v = Mathf.Clamp(_curveRadius.Value + delta, 0f, 20f);
            if (v < 0.15f) v = 0f;
            _curveRadius.Value = v;
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;
            Log.LogInfo("CurveRadius = " + (v <= 0f ? "off (flat)" : v.ToString("0.0") + " m"));
        }

        /// <summary>
        /// One button both enters and leaves adjust mode. Entering only switches the rig; leaving
        /// copies every panel's X and Y offset and its size from the rig back into the entries and
        /// saves, so a dragged layout is kept only through this second press. Z offsets are not
        /// read back.
        /// </summary>
        private void ToggleLayoutEdit()
        {
            // Creates a rig on demand so adjust mode also works while the HUD is disabled, and
            // returns if there is still no rig.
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

            // finish pressed: read the layout back into config
            for (int i = 0; i < 7; i++)
            {
                Vector3 o = _rig.OffsetOf((PartId)i);
                // Each assignment raises SettingChanged and goes through BepInEx range clamping,
                // so an X offset dragged past 2 m is stored as 2.
                _partX[i].Value = o.x;
                _partY[i].Value = o.y;
                int w, h;
                _rig.SizeOf((PartId)i, out w, out h);
                // A size of zero or less leaves the stored size as it was.
                if (w > 0) _partW[i].Value = w;
                if (h > 0) _partH[i].Value = h;
            }
            _rig.SetEditing(false);
            Config.Save();
            _settingsDirty = true;
            _labelsDirty = true;

            // Builds a multi-line log summary with three decimals per offset; the ammo panel at
            // its defaults reads Ammo: X 0.360  Y -0.285  172x46.
            string summary = "";
            for (int i = 0; i < 7; i++)
                summary += "\n  " + PartTitles[i] + ": X " + _partX[i].Value.ToString("0.000") + "  Y " + _partY[i].Value.ToString("0.000") + "  " + _partW[i].Value + "x" + _partH[i].Value;
            Log.LogInfo("layout saved:" + summary);
        }

        /// <summary>
        /// Leaves adjust mode without reading back the dragged layout, then overwrites every
        /// panel's offsets and sizes plus distance, dot size, rotation and curve; lift, lag,
        /// colours and panel on/off states keep their values. The arrays follow the PartId index
        /// order, like PartTitles.
        /// </summary>
        private void ResetLayout()
        {
            if (_rig != null) _rig.SetEditing(false);
            float[] x = { 0f, 0f, -0.37f, 0.36f, -0.37f, 0f, 0f };
            float[] y = { 0.26f, 0.20f, -0.26f, -0.285f, -0.30f, -0.15f, 0.02f };
            int[] w = { 480, 210, 132, 172, 132, 138, 240 };
            int[] h = { 40, 28, 24, 46, 26, 16, 160 };
            for (int i = 0; i < 7; i++)
            {
                _partX[i].Value = x[i];
                _partY[i].Value = y[i];
                _partZ[i].Value = 0f;
                _partW[i].Value = w[i];
                _partH[i].Value = h[i];
            }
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

        /// <summary>
        /// Rewrites every caption from the current entry values, null-checking each button because
        /// InstallWristPage may have stopped partway. A distance of 0.7 shows as Dist + 70cm, and a
        /// curve radius of 0.01 m or less shows as off.
        /// </summary>
        private void RefreshLabels()
        {
            try
            {
                if (_btnMaster != null) _btnMaster.Text = _enabled.Value ? "HUD: ON" : "HUD: OFF";
                for (int i = 0; i < 7; i++)
                {
                    WristMenuButton b = _btnPart[i];
                    if (b == null) continue;
                    bool on = _partOn[i] != null && _partOn[i].Value;
                    b.Text = PartTitles[i] + ": " + (on ? "ON" : "OFF");
                }
                if (_btnHorizon != null) _btnHorizon.Text = "Horizon lock: " + ((_horizonLock != null && _horizonLock.Value) ? "ON" : "OFF");
                if (_btnHit != null) _btnHit.Text = "Hitmarkers: " + ((_hitShow != null && _hitShow.Value) ? "ON" : "OFF");
                if (_btnLayout != null) _btnLayout.Text = (_rig != null && _rig.Editing) ? "Finish adjust" : "Adjust panels";
                if (_btnSizeUp != null) _btnSizeUp.Text = "Size + " + (_dotSize.Value * 1000f).ToString("0.0") + "mm";
                if (_btnDistUp != null) _btnDistUp.Text = "Dist + " + Mathf.RoundToInt(_distance.Value * 100f) + "cm";
                if (_btnPitchUp != null) _btnPitchUp.Text = "Pitch + " + Mathf.RoundToInt(_pitch.Value) + "d";
                if (_btnCurveUp != null) _btnCurveUp.Text = (_curveRadius.Value <= 0.01f) ? "Curve + off" : ("Curve + " + _curveRadius.Value.ToString("0.0") + "m");
            }
            catch (Exception ex)
            {
                Log.LogWarning("label refresh failed: " + ex.Message);
            }
        }
    }
}
