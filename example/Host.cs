// The game's part for the plug-in: loads it as BepInEx does and runs frames as Unity does, over the stand-ins.
//
// Script commands, one a line; # starts a comment; "quote" a name with spaces. X Z is east, north in metres, Y the
// height (sea level 0 unless map sets it), HDG a compass heading.
//   map ID [SEA]                        map id (DefaultMap) and sea level (0)
//   island X Z HEIGHT SIZE [prefab]     flat-topped hill HEIGHT m high, SIZE m across, centred at X Z; prefab: not
//                                       loaded, only a proximity loader's prefab (for the prefetch)
//   start NAME X Z Y HDG [dynamic]      registers a start location of the map (write it after frames for "later")
//   craft X Z Y HDG SPEED               the local craft, flying along HDG at SPEED m/s (0: standing)
//   walk X Z [HDG]                      the player on foot
//   other ai|parked|player X Z Y HDG [NAME]   another craft (player: another player's, named NAME)
//   traffic KIND NAME X Z Y HDG [parked]      Air Traffic mod traffic (airliner, light, balloon, helicopter...)
//   mod cthulhu|brownpearl|airtraffic   a stand-in mod that load loads too (set its settings after load)
//   net single|client|host              single player, or a multiplayer client or host
//   screen W H [UISCALE [LEFT TOP RIGHT BOTTOM]]   screen size (1920 1080), the game's UI scale (1) and its
//                                       screen-edge margins in UI pixels (none)
//   load                                loads the plug-ins (a config file already in the root is used as it is)
//   frames [N]                          runs N frames (1) of 0.02 s
//   key KEY                             a frame with KEY pressed (Home, End, PageUp, PageDown, Escape...)
//   esc                                 a frame with Esc and the game's menu toggle; prints the game menu
//   autopilot                           a frame with the game's autopilot key; prints the game's own autopilot
//   mouse down|drag|up|right|move X Y   a frame with that mouse event at screen X Y, or at a runway end's
//   mouse scroll X Y DY                 label ("Wright Airport 36") on the open full map
//   button TEXT [N]                     a frame pressing the N-th (0) toolbar button TEXT
//   cursor lock|free                    the game's cursor
//   set SECTION KEY VALUE               sets a loaded plug-in's config entry
//   show labels|menu|route|craft|map    the last repaint's labels and buttons, the mod-menu rows, RouteInfo,
//                                       the craft, the map squares and cache files
//   menu ACTION                         runs a mod-menu action ("Clear Saved Map")
//   leave | enter                       leaves the flight | enters a new one
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.AI;
using Assets.Scripts.Flight.Proximity;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.Input;
using Assets.Scripts.Levels;
using Assets.Scripts.UI;
using BepInEx;
using BepInEx.Bootstrap;
using FlightMap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Host
    {
        private const float Dt = 0.02f;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Regex Tags = new Regex("</?(b|i|size|color)(=[^>]*)?>");

        private readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();
        private readonly HashSet<string> _mods = new HashSet<string>();
        private readonly PlayerData _player = new PlayerData();
        private readonly List<FlightPlayer> _players = new List<FlightPlayer>();
        private FlightSceneScript _scene;
        private float _heading, _bank, _pitch;
        private Vector2 _mouse;
        private bool _leftDown;
        private int _islands;

        /// <summary>The FlightMap plug-in once loaded.</summary>
        public FlightMap.Plugin Plugin { get; private set; }

        /// <summary>The local craft, null on foot.</summary>
        public AircraftScript Craft => _player.Aircraft;

        /// <summary>The level whose autopilot key the game toggles.</summary>
        public LevelBase Level { get; } = new LevelBase();

        /// <summary>A clean world under root (BepInEx's config and cache under root/BepInEx) and a flight. The
        /// clock runs on from any earlier host, as the plug-in's static timers expect.</summary>
        public Host(string root)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(root), "BepInEx");
            Object.Live.Clear();
            Terrain.activeTerrains = new Terrain[0];
            Resources.Prefabs.Clear();
            StartLocationRegistry.ByMap.Clear();
            Chainloader.PluginInfos.Clear();
            AirTrafficMod.AirTrafficPlugin.Traffic.Clear();
            GUI.Labels.Clear();
            GUI.Buttons.Clear();
            GUILayout.Press(null);
            new Harmony(FlightMap.Plugin.Guid).UnpatchAll(FlightMap.Plugin.Guid);
            Application.version = "host example";
            Screen.width = 1920;
            Screen.height = 1080;
            UserInterfaceScaleScript.UserInterfaceScale = 1f;
            UserInterfaceScaleScript.Margins = null;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            FlightUIScript.UIHidden = false;
            FishNet.InstanceFinder.IsClientStarted = FishNet.InstanceFinder.IsServerStarted = true;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Game.Instance = new Game { CurrentMap = new GameMap { MapId = "DefaultMap" }, UserInterface = new GameUserInterface(), ResourceLoader = new ResourceLoader() };
            GameWorld.Instance = new GameWorld();
            AiManagerScript.Instance = new AiManagerScript();
            GameInputs.Instance = new GameInputs();
            Enter();
        }

        public void RunScript(string path)
        {
            foreach (var line in File.ReadAllLines(path)) Run(line);
        }

        /// <summary>Runs one script line.</summary>
        public void Run(string line)
        {
            line = line.Split('#')[0].Trim();
            if (line.Length == 0) return;
            Console.WriteLine("> " + line);
            var t = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            float F(int i) => float.Parse(t[i], CultureInfo.InvariantCulture);
            bool Has(string word) => t.Skip(1).Contains(word);
            switch (t[0])
            {
                case "map":
                    Game.Instance.CurrentMap.MapId = t[1];
                    if (t.Length > 2) GameWorld.Instance.SeaLevel = F(2);
                    break;
                case "island": Island(F(1), F(2), F(3), F(4), Has("prefab")); break;
                case "start":
                    StartLocationRegistry.Register(Game.Instance.CurrentMap.MapId, new StartLocationData
                    {
                        DisplayName = t[1], Position = new Vector3(F(2), F(4), F(3)), Rotation = new Vector3(0f, F(5), 0f), IsDynamicLocation = Has("dynamic")
                    });
                    break;
                case "craft":
                    Destroy(_player.Aircraft);
                    _player.Aircraft = NewCraft(F(1), F(2), F(3), F(4), F(5));
                    _player.CharacterActor = null;
                    _heading = F(4);
                    _bank = _pitch = 0f;
                    break;
                case "walk":
                    Destroy(_player.Aircraft);
                    _player.Aircraft = null;
                    _player.CharacterActor = new CharacterActor { Position = new Vector3(F(1), 0f, F(2)), Forward = Geo.HeadingToVector(t.Length > 3 ? F(3) : 0f) };
                    break;
                case "other":
                    var other = NewCraft(F(2), F(3), F(4), F(5), 0f);
                    other.name = t.Length > 6 ? t[6] : t[1] + " craft";
                    if (t[1] == "ai") other.gameObject.AddComponent<AiControlledAircraftScript>();
                    if (t[1] == "player") _players.Add(new FlightPlayer { Name = other.name, Aircraft = other });
                    break;
                case "traffic":
                    _mods.Add("airtraffic");
                    AirTrafficMod.AirTrafficPlugin.Traffic.Add((t[2], t[1], Geo.ToFrame(new Vector3(F(3), F(5), F(4))), F(6), Has("parked"), null));
                    break;
                case "mod": _mods.Add(t[1]); break;
                case "net": FishNet.InstanceFinder.IsServerStarted = t[1] != "client"; break;
                case "screen":
                    Screen.width = (int)F(1);
                    Screen.height = (int)F(2);
                    if (t.Length > 3) UserInterfaceScaleScript.UserInterfaceScale = F(3);
                    if (t.Length > 7) UserInterfaceScaleScript.Margins = new RectOffset((int)F(4), (int)F(6), (int)F(5), (int)F(7));
                    break;
                case "load": Load(); break;
                case "frames":
                    for (int i = t.Length > 1 ? (int)F(1) : 1; i > 0; i--) Frame();
                    break;
                case "key": Frame(keys: (Key)Enum.Parse(typeof(Key), t[1], true)); break;
                case "esc":
                    Frame(game: () =>
                    {
                        _scene.FlightUI.ToggleMenu();
                        Console.WriteLine("game menu " + (_scene.FlightUI.MenuOpen ? "open" : "closed"));
                    }, keys: Key.Escape);
                    break;
                case "autopilot":
                    Frame(game: () =>
                    {
                        bool was = Level.AutopilotEnabled;
                        Level.ToggleAutopilot();
                        Console.WriteLine("game autopilot " + (Level.AutopilotEnabled ? "on" : "off") + (was == Level.AutopilotEnabled ? " (not switched)" : " (switched)"));
                    });
                    break;
                case "mouse": Click(t); break;
                case "button":
                    GUILayout.Press(t[1], t.Length > 2 ? (int)F(2) : 0);
                    Frame();
                    GUILayout.Press(null);
                    break;
                case "cursor":
                    Cursor.lockState = t[1] == "lock" ? CursorLockMode.Locked : CursorLockMode.None;
                    Cursor.visible = t[1] != "lock";
                    break;
                case "set":
                    var entry = _plugins.Select(p => p.Config).Select(c => { try { return c[t[1], t[2]]; } catch (KeyNotFoundException) { return null; } }).First(e => e != null);
                    entry.SetSerializedValue(t[3]);
                    Console.WriteLine($"{entry.Definition} = {entry.GetSerializedValue()}");
                    break;
                case "show": Show(t[1]); break;
                case "menu":
                    var actions = (IEnumerable<(string, Action)>)typeof(FlightMap.Plugin).GetProperty("GravyMenuActions").GetValue(null);
                    actions.First(a => a.Item1 == t[1]).Item2();
                    break;
                case "leave": FlightSceneScript.Instance = _scene = null; break;
                case "enter": Enter(); break;
                default: throw new ArgumentException("unknown command: " + line);
            }
        }

        private void Enter() =>
            FlightSceneScript.Instance = _scene = new FlightSceneScript { LocalPlayer = _player, FlightUI = new FlightUIScript(), Players = _players };

        /// <summary>A heightmap that rises from 20 m under the sea at its edge to a flat top over its middle half.</summary>
        private void Island(float x, float z, float height, float size, bool prefab)
        {
            const int res = 129;
            float sea = GameWorld.Instance.SeaLevel;
            var heights = new float[res, res];
            for (int j = 0; j < res; j++)
                for (int i = 0; i < res; i++)
                {
                    float s = Mathf.Clamp01(2f - 2f * new Vector2(i / (res - 1f) - 0.5f, j / (res - 1f) - 0.5f).magnitude * 2f);
                    heights[j, i] = s * s * (3f - 2f * s);
                }
            var data = new TerrainData { name = "Island " + ++_islands, size = new Vector3(size, height + 20f, size), Heights = heights };
            var root = new GameObject(data.name);
            root.AddComponent<Terrain>().terrainData = data;
            if (!prefab)
            {
                root.transform.position = Geo.ToFrame(new Vector3(x - size / 2f, sea - 20f, z - size / 2f));
                Terrain.activeTerrains = Terrain.activeTerrains.Append(root.GetComponent<Terrain>()).ToArray();
                return;
            }
            Resources.Prefabs["Terrains/" + data.name] = root;
            var loader = new GameObject(data.name + " loader").AddComponent<ProximityLoadedTerrain>();
            loader.Setup(new[] { "Terrains/" + data.name }, false);
            loader.transform.position = Geo.ToFrame(new Vector3(x, sea - 20f, z));
        }

        private static AircraftScript NewCraft(float x, float z, float y, float heading, float speed)
        {
            var go = new GameObject("Craft");
            go.transform.position = Geo.ToFrame(new Vector3(x, y, z));
            go.transform.rotation = Quaternion.Euler(0f, heading, 0f);
            go.AddComponent<Rigidbody>().linearVelocity = Geo.HeadingToVector(heading) * speed;
            var craft = go.AddComponent<AircraftScript>();
            craft.MainCockpit = go.AddComponent<CockpitScript>();
            return craft;
        }

        private static void Destroy(AircraftScript craft)
        {
            if (craft != null) Object.Destroy(craft.gameObject);
        }

        /// <summary>As BepInEx does: each plug-in class is created on a GameObject, registered, then its Awake runs.</summary>
        private void Load()
        {
            var mods = typeof(BaseUnityPlugin).Assembly.GetTypes().Where(t => _mods.Any(m => GuidOf(t)?.EndsWith("." + m) == true));
            foreach (var type in mods.Concat(typeof(FlightMap.Plugin).Assembly.GetTypes().Where(t => GuidOf(t) != null)))
            {
                var add = typeof(GameObject).GetMethods().First(m => m.Name == "AddComponent" && m.IsGenericMethod).MakeGenericMethod(type);
                var plugin = (BaseUnityPlugin)add.Invoke(new GameObject(type.Name), null);
                Chainloader.PluginInfos[GuidOf(type)] = new PluginInfo { Instance = plugin };
                _plugins.Add(plugin);
                Call(plugin, "Awake");
            }
            Plugin = _plugins.OfType<FlightMap.Plugin>().First();
        }

        private static string GuidOf(Type type) => type.GetCustomAttribute<BepInPlugin>()?.GUID;

        private static object Call(object target, string method) => target.GetType().GetMethod(method, Any)?.Invoke(target, null);

        private static object Field(object target, string field) => target.GetType().GetField(field, Any).GetValue(target);

        /// <summary>One frame as Unity runs it: time and input, the physics step, Update, then OnGUI for Layout and
        /// for the frame's event (a Repaint unless a mouse event is given).</summary>
        private void Frame(Event e = null, Action game = null, params Key[] keys)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = Dt;
            Time.time += Dt;
            Time.unscaledTime += Dt;
            Time.fixedTime = Time.time;
            Keyboard.current.NextFrame(keys);
            Mouse.current.leftButton.isPressed = _leftDown;
            Fly();
            foreach (var plugin in _plugins) Call(plugin, "Update");
            game?.Invoke();
            Event.current = new Event { type = EventType.Layout, mousePosition = _mouse };
            foreach (var plugin in _plugins) Call(plugin, "OnGUI");
            if (e == null)
            {
                GUI.Labels.Clear();
                GUI.Buttons.Clear();
                e = new Event { type = EventType.Repaint, mousePosition = _mouse };
            }
            Event.current = e;
            foreach (var plugin in _plugins) Call(plugin, "OnGUI");
            foreach (var key in keys) Keyboard.current.Release(key);
            // The map's cache and shading run on background threads, which a game's frame gives time to.
            System.Threading.Thread.Sleep(1);
        }

        /// <summary>The craft moves along its velocity; while an AI control system flies it, its roll and pitch
        /// inputs bank (60°/s at full input) and pitch (10°/s, positive nose down, as the game's pitch input) the craft, turning at the bank's coordinated rate.</summary>
        private void Fly()
        {
            var craft = _player.Aircraft;
            if (craft == null) return;
            var body = craft.GetComponent<Rigidbody>();
            float speed = body.linearVelocity.magnitude;
            var ai = AiManagerScript.Instance.PlayerAiScript;
            if (ai != null && ai.InputOverrideEnabled && ai.ControlSystem != null)
            {
                float roll = ai.ControlSystem.GetRoll() * 60f;
                _bank = Mathf.Clamp(_bank + roll * Dt, -80f, 80f);
                _pitch = Mathf.Clamp(_pitch - ai.ControlSystem.GetPitch() * 10f * Dt, -30f, 30f);
                _heading += 9.81f * Mathf.Tan(_bank * Mathf.Deg2Rad) / Mathf.Max(speed, 1f) * Mathf.Rad2Deg * Dt;
                body.angularVelocity = craft.transform.forward * (-roll * Mathf.Deg2Rad);
                body.linearVelocity = Quaternion.Euler(-_pitch, _heading, 0f) * new Vector3(0f, 0f, speed);
            }
            else
            {
                _bank = 0f;
                body.angularVelocity = Vector3.zero;
            }
            craft.transform.rotation = Quaternion.Euler(-_pitch, _heading, -_bank);
            craft.transform.position += body.linearVelocity * Dt;
        }

        private void Click(string[] t)
        {
            bool label = !float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            Vector2 at;
            if (label)
            {
                // The threshold's point on the full map, in the plug-in's current view.
                var end = Runways.AllEnds.First(r => r.Label == t[2] || r.GameName == t[2]);
                var rect = (Rect)Plugin.GetType().GetMethod("FullMapRect", Any).Invoke(Plugin, null);
                at = new MapView(rect, (Vector2)Field(Plugin, "_viewCenter"), (float)Field(Plugin, "_viewMetresPerPixel")).ToScreen(end.Threshold);
                Console.WriteLine($"{end.Label} is at {at.x:F0},{at.y:F0}");
            }
            else at = new Vector2(float.Parse(t[2], CultureInfo.InvariantCulture), float.Parse(t[3], CultureInfo.InvariantCulture));
            var e = new Event { mousePosition = at, delta = at - _mouse, button = t[1] == "right" ? 1 : 0 };
            _mouse = at;
            switch (t[1])
            {
                case "down": e.type = EventType.MouseDown; _leftDown = true; break;
                case "right": e.type = EventType.MouseDown; break;
                case "drag": e.type = EventType.MouseDrag; break;
                case "up": e.type = EventType.MouseUp; _leftDown = false; break;
                case "scroll": e.type = EventType.ScrollWheel; e.delta = new Vector2(0f, float.Parse(t[t.Length - 1], CultureInfo.InvariantCulture)); break;
                default: e = null; break;
            }
            Frame(e);
        }

        private void Show(string what)
        {
            switch (what)
            {
                case "labels":
                    // Each text is drawn over its halo copies; only the last of a run (the text itself) counts.
                    var labels = GUI.Labels.Select(l => (Text: Tags.Replace(l.Text ?? "", ""), l.Rect)).ToList();
                    for (int i = 0; i < labels.Count; i++)
                        if (i + 1 == labels.Count || labels[i + 1].Text != labels[i].Text)
                            Console.WriteLine($"  \"{labels[i].Text.Replace("\n", " / ")}\" at {labels[i].Rect.x:F0},{labels[i].Rect.y:F0}");
                    foreach (var b in GUI.Buttons)
                        Console.WriteLine($"  [{b.Text}] at {b.Rect.x:F0},{b.Rect.y:F0}" + (b.Enabled ? "" : " (disabled)"));
                    break;
                case "menu":
                    var rows = (Func<IEnumerable<(string, string)>>)typeof(FlightMap.Plugin).GetProperty("GravyMenuStatus").GetValue(null);
                    foreach (var (name, value) in rows()) Console.WriteLine($"  {name}: {value}");
                    break;
                case "route":
                    Console.WriteLine("  " + string.Join(", ", typeof(RouteInfo).GetProperties().Select(p => p.Name + " " + (p.GetValue(null) ?? "null"))));
                    break;
                case "craft":
                    var craft = _player.Aircraft;
                    if (craft == null)
                    {
                        Console.WriteLine(_player.CharacterActor == null ? "  no craft" : $"  on foot at {_player.CharacterActor.Position.x:F0},{_player.CharacterActor.Position.z:F0}");
                        break;
                    }
                    var p = craft.GlobalPosition;
                    Console.WriteLine($"  craft at {p.x:F0},{p.z:F0}, altitude {p.y - GameWorld.Instance.SeaLevel:F0} m ({craft.AltitudeAgl:F0} m above ground), "
                        + $"heading {Geo.VectorToHeading(craft.transform.forward):F0}°, bank {_bank:F0}°, pitch {_pitch:F0}°, speed {craft.AirSpeed:F0} m/s");
                    break;
                case "map":
                    Console.WriteLine($"  {MapImage.Chunks.Count} map squares, {MapImage.Chunks.Count(c => c.Texture != null)} shaded");
                    if (Directory.Exists(Paths.CachePath))
                        foreach (var file in Directory.GetFiles(Paths.CachePath, "*", SearchOption.AllDirectories).OrderBy(f => f))
                            Console.WriteLine("  " + Path.GetRelativePath(Paths.CachePath, file));
                    break;
            }
        }
    }
}
