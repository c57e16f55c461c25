using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RVA.Host
{
    /// <summary>
    /// The game's part, played in the engine and game stand-ins: the game folder with the mod
    /// installed, its GameDatabase, a small solar system, each scene's objects, and the player's
    /// keys and clicks. The tests build their worlds through this class too.
    /// </summary>
    public class World
    {
        public const int MenuLayer = 15;
        public const int ScaledLayer = 10;
        public const double VesselAltitude = 80000.0;

        public string GameDir { get; }
        public CelestialBody Sun, Kerbin, Mun, Duna;
        public Vessel Vessel { get; private set; }
        public Camera FlightCamera { get; private set; }
        public Camera ScaledCamera { get; private set; }

        // Positions in the solar system, the Sun at the centre; the world origin follows the vessel.
        readonly Dictionary<CelestialBody, Vector3d> universe = new Dictionary<CelestialBody, Vector3d>();
        Vector3d origin;

        public World(string gameDir = null)
        {
            Engine.Reset();
            AddonLoader.Reset();
            FlightGlobals.Bodies.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.currentMainBody = null;
            MapView.MapIsEnabled = false;
            InputLockManager.Locks.Clear();
            HighLogic.CurrentGame = null;
            Debug.Lines.Clear();

            GameDir = Install(gameDir);
            KSPUtil.ApplicationRootPath = GameDir + Path.DirectorySeparatorChar;
            Debug.LogFilePath = Path.Combine(GameDir, "KSP.log");
            GameDatabase.Load(Path.Combine(GameDir, "GameData"));
            AddonLoader.Register(typeof(RVABootstrap).Assembly);
            BuildSolarSystem();
        }

        /// <summary>
        /// The game folder (a new temporary one when none is given), with the mod installed
        /// unless it is there already: the mod's folder holds a file outside PluginData (the
        /// player's data, such as a settings file written by hand before the first run, which
        /// stays). Everything else in the folder is the player's and stays.
        /// </summary>
        public static string Install(string gameDir = null)
        {
            string dir = Path.GetFullPath(gameDir ?? Path.Combine(Path.GetTempPath(), "rva-game-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            string mod = Path.Combine(dir, "GameData", "RealisticVolumetricAurorae");
            bool installed = Directory.Exists(mod) && Array.Exists(Directory.GetFiles(mod, "*", SearchOption.AllDirectories),
                f => !Path.GetRelativePath(mod, f).StartsWith("PluginData"));
            if (!installed) Copy(Path.Combine(AppContext.BaseDirectory, "GameData", "RealisticVolumetricAurorae"), mod);
            return dir;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        // --- The solar system ---------------------------------------------------------------

        void BuildSolarSystem()
        {
            Sun = Body("Sun", 261600000.0, false, null, null, new Vector3d(0, 0, 0));
            Kerbin = Body("Kerbin", 600000.0, true, Sun, d => 1500.0 + 1200.0 * Math.Sin(3.0 * d.x) * Math.Cos(2.0 * d.z) + 400.0 * Math.Sin(7.0 * d.y),
                new Vector3d(-13599840256.0, 0, 0));
            // On Kerbin's night side, well inside its shadow.
            Mun = Body("Mun", 200000.0, false, Kerbin, d => 2000.0 + 1500.0 * Math.Cos(5.0 * d.x) * Math.Sin(4.0 * d.y),
                new Vector3d(-13599840256.0 - 12000000.0, 0, 0));
            double a = 135.0 * Math.PI / 180.0;
            Duna = Body("Duna", 320000.0, true, Sun, d => 3000.0 + 2500.0 * Math.Sin(4.0 * d.z) * Math.Cos(3.0 * d.x),
                new Vector3d(20726155264.0 * Math.Cos(a), 0, 20726155264.0 * Math.Sin(a)));
            PlaceVessel(Kerbin);
        }

        CelestialBody Body(string name, double radius, bool atmosphere, CelestialBody parent, Func<Vector3d, double> terrain, Vector3d at)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var body = go.AddComponent<CelestialBody>();
            body.bodyName = name;
            body.Radius = radius;
            body.atmosphere = atmosphere;
            body.referenceBody = parent;
            if (terrain != null) body.pqsController = new PQS { radius = radius, terrain = terrain };

            // The scaled-space model: a sphere of the body's radius at 1/6000 scale.
            var scaled = new GameObject(name) { layer = ScaledLayer };
            UnityEngine.Object.DontDestroyOnLoad(scaled);
            scaled.AddComponent<MeshFilter>().sharedMesh = Mesh.Sphere((float)(radius / ScaledSpace.ScaleFactor), 32, 48);
            scaled.AddComponent<MeshRenderer>();
            body.scaledBody = scaled;

            universe[body] = at;
            FlightGlobals.Bodies.Add(body);
            return body;
        }

        /// <summary>The vessel's place: 80 km up at 60 degrees north, on the body's night side.</summary>
        void PlaceVessel(CelestialBody body)
        {
            Vector3d away = universe[body] - universe[Sun];
            double m = away.magnitude;
            var n = new Vector3d(0.5 * away.x / m, Math.Sin(Math.PI / 3), 0.5 * away.z / m);
            double r = body.Radius + VesselAltitude;
            var vesselAt = new Vector3d(universe[body].x + n.x * r, universe[body].y + n.y * r, universe[body].z + n.z * r);
            Recenter(vesselAt);
        }

        /// <summary>Moves the world origin to a point, as the game keeps it near the active vessel.</summary>
        void Recenter(Vector3d at)
        {
            origin = at;
            foreach (var kv in universe)
            {
                Vector3 p = kv.Value - origin;
                kv.Key.transform.position = p;
                kv.Key.scaledBody.transform.position = p * (1f / ScaledSpace.ScaleFactor);
            }
        }

        Vector3 WorldOf(CelestialBody b) { return universe[b] - origin; }

        // --- Scenes -------------------------------------------------------------------------

        bool menuSeen;

        /// <summary>The game always starts at the main menu: a first scene elsewhere passes it for 10 frames first.</summary>
        void StartAtMenu()
        {
            if (menuSeen) return;
            Console.WriteLine("host: the game starts at the main menu (10 frames)");
            Menu(10);
        }

        public void Menu(int frames)
        {
            menuSeen = true;
            AddonLoader.LoadScene(KSPAddon.Startup.MainMenu);
            var planet = new GameObject("Kerbin") { layer = MenuLayer };
            planet.AddComponent<MeshFilter>().sharedMesh = Mesh.Sphere(1f, 32, 48);
            planet.AddComponent<MeshRenderer>();
            planet.transform.localScale = Vector3.one * 300f;
            planet.transform.rotation = Quaternion.Euler(0f, 0f, 23f);

            var cam = new GameObject("MainMenuCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.cullingMask = 1 << MenuLayer;
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 10000f;
            cam.transform.position = new Vector3(0f, 0f, -1000f);

            var light = new GameObject("MenuSun").AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.2f;
            light.transform.rotation = Quaternion.Euler(10f, -60f, 0f);
            Engine.Frames(frames);
        }

        public void Flight(int frames)
        {
            StartAtMenu();
            AddonLoader.LoadScene(KSPAddon.Startup.Flight);
            HighLogic.CurrentGame = new Game { Seed = 1234567 };
            new GameObject("Planetarium").AddComponent<Planetarium>().Sun = Sun;

            Vessel = new GameObject("Vessel").AddComponent<Vessel>();
            FlightGlobals.ActiveVessel = Vessel;
            FlightCamera = new GameObject("Camera 00") { tag = "MainCamera" }.AddComponent<Camera>();
            FlightCamera.nearClipPlane = 0.5f;
            FlightCamera.farClipPlane = 750000f;
            FlightCamera.gameObject.AddComponent<FlightCamera>().mainCamera = FlightCamera;

            ScaledCamera = new GameObject("Camera ScaledSpace").AddComponent<Camera>();
            ScaledCamera.depth = -1f;
            ScaledCamera.cullingMask = 1 << ScaledLayer;
            ScaledCamera.nearClipPlane = 1f;
            ScaledCamera.farClipPlane = 3e7f;
            ScaledCamera.gameObject.AddComponent<PlanetariumCamera>().target = new MapObject();
            EnterSoi(Kerbin);
            if (GameDatabase.Instance.GetConfigNodes("EVE_CLOUDS").Length > 0) AddClouds();
            Engine.Frames(frames);
        }

        public void Tracking(int frames)
        {
            StartAtMenu();
            AddonLoader.LoadScene(KSPAddon.Startup.TrackingStation);
            FlightGlobals.ActiveVessel = null;
            Vessel = null;
            FlightCamera = null;
            new GameObject("Planetarium").AddComponent<Planetarium>().Sun = Sun;
            ScaledCamera = new GameObject("Camera ScaledSpace").AddComponent<Camera>();
            ScaledCamera.cullingMask = 1 << ScaledLayer;
            ScaledCamera.nearClipPlane = 1f;
            ScaledCamera.farClipPlane = 3e7f;
            ScaledCamera.gameObject.AddComponent<PlanetariumCamera>().target = new MapObject { celestialBody = Kerbin };
            AimScaledCamera(Kerbin);
            Engine.Frames(frames);
        }

        /// <summary>Runs more frames; a queued click or slide that found no control is reported on standard output.</summary>
        public void Frames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.Frame();
                foreach (string input in GUIRecording.Unmatched) Console.WriteLine("[host] no control took the input '" + input + "'");
            }
        }

        /// <summary>The map view on or off: the scaled-space camera looks at the main body, or follows the flight camera.</summary>
        public void Map(bool on)
        {
            MapView.MapIsEnabled = on;
            if (on && Vessel != null) AimScaledCamera(Vessel.mainBody);
            else FollowFlightCamera();
        }

        /// <summary>Moves the active vessel into a body's sphere of influence and fires the game's event.</summary>
        public void Soi(string bodyName)
        {
            CelestialBody to = FlightGlobals.Bodies.Find(b => string.Equals(b.bodyName, bodyName, StringComparison.OrdinalIgnoreCase));
            if (to == null) throw new ArgumentException("no body named " + bodyName);
            CelestialBody from = Vessel.mainBody;
            EnterSoi(to);
            GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(Vessel, from, to));
        }

        void EnterSoi(CelestialBody body)
        {
            PlaceVessel(body);
            Vessel.mainBody = body;
            Vessel.altitude = VesselAltitude;
            Vessel.transform.position = Vector3.zero;
            FlightGlobals.currentMainBody = body;

            // The camera 30 m behind the vessel, looking north along the horizon.
            Vector3 up = (Vector3.zero - WorldOf(body)).normalized;
            Vector3 north = (Vector3.up - up * Vector3.Dot(Vector3.up, up)).normalized;
            FlightCamera.transform.rotation = Quaternion.LookRotation(north, up);
            FlightCamera.transform.position = north * -30f;
            PlanetariumCamera.fetch.target = new MapObject { celestialBody = body };
            if (MapView.MapIsEnabled) AimScaledCamera(body); else FollowFlightCamera();
        }

        void FollowFlightCamera()
        {
            if (ScaledCamera == null || FlightCamera == null) return;
            ScaledCamera.transform.position = FlightCamera.transform.position * (1f / ScaledSpace.ScaleFactor);
            ScaledCamera.transform.rotation = FlightCamera.transform.rotation;
        }

        /// <summary>The planetarium camera: four radii from the body, looking at its scaled model.</summary>
        void AimScaledCamera(CelestialBody body)
        {
            Vector3 centre = body.scaledBody.transform.position;
            Vector3 from = centre + new Vector3(-0.6f, 0.8f, 0f) * (4f * (float)body.Radius / ScaledSpace.ScaleFactor);
            ScaledCamera.transform.position = from;
            ScaledCamera.transform.rotation = Quaternion.LookRotation(centre - from, Vector3.up);
        }

        // --- The cloud add-on ---------------------------------------------------------------

        bool cloudsMade;

        /// <summary>
        /// What the cloud add-on creates from its configs: a CloudsPQS with a flat layer for each
        /// OBJECT with a layer2D node, and the volumetrics renderer on the flight camera when an
        /// OBJECT has a volumetric layer. The layers are made once and kept under their body
        /// (they outlive scene changes as the bodies do); each new flight camera gets its own
        /// volumetrics renderer. Kept in its own method so the add-on's assembly loads only when
        /// its configs are there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AddClouds()
        {
            bool volumetrics = false, made = cloudsMade;
            cloudsMade = true;
            foreach (ConfigNode eve in GameDatabase.Instance.GetConfigNodes("EVE_CLOUDS"))
                foreach (ConfigNode obj in eve.nodes)
                {
                    if (obj.name != "OBJECT") continue;
                    CelestialBody body = FlightGlobals.Bodies.Find(b => b.bodyName == obj.GetValue("body"));
                    if (body == null) continue;
                    foreach (ConfigNode layer in obj.nodes)
                        if (layer.name.StartsWith("layerRaymarchedVolume")) volumetrics = true;
                    if (made || obj.GetNode("layer2D") == null) continue;

                    string name = obj.GetValue("name") ?? "clouds";
                    double.TryParse(obj.GetValue("altitude"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double altitude);
                    var mesh = new GameObject("EVE " + name + " mesh");
                    mesh.AddComponent<MeshFilter>().sharedMesh = Mesh.Sphere((float)(body.Radius + altitude), 16, 24);
                    mesh.AddComponent<MeshRenderer>();
                    var host = new GameObject(name).AddComponent<Atmosphere.CloudsPQS>();
                    host.transform.SetParent(body.transform, false);
                    mesh.transform.SetParent(host.transform, false);
                    host.body = body.bodyName;
                    host.layer2D = new Atmosphere.Clouds2D
                    {
                        CloudMesh = mesh,
                        cloudMaterial = new Material(new Shader { name = "EVE/Cloud" }) { name = name },
                    };
                }
            if (volumetrics)
                FlightCamera.gameObject.AddComponent<Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer>().renderingEnabled = true;
        }

        // --- The player's input -------------------------------------------------------------

        /// <summary>Holds keys for the next frame, named as the engine names them: "LeftAlt+F8".</summary>
        public void Keys(string keys)
        {
            var codes = new List<KeyCode>();
            foreach (string k in keys.Split('+')) codes.Add((KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true));
            Input.HoldNextFrame(codes.ToArray());
        }

        public void Click(string text) { GUIRecording.QueueClick(text); }
        public void Slide(string label, float value) { GUIRecording.QueueSlide(label, value); }

        /// <summary>What the last OnGUI drew.</summary>
        public string Window() { return GUIRecording.Text(); }
    }
}
