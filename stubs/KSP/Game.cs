// Stand-in for the game's API (Assembly-CSharp): the addon loader, the game's globals, bodies,
// vessels, cameras and events, written for this project's host example and tests. A plain
// stand-in of the game: it holds what the host puts in it and runs the plug-in's addons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { MainMenu, Flight, TrackingStation }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

/// <summary>The game's part of a scene load: what the last scene left goes, then each addon of the new scene is created.</summary>
public static class AddonLoader
{
    static readonly List<Assembly> plugins = new List<Assembly>();
    static readonly HashSet<Type> createdOnce = new HashSet<Type>();

    public static void Register(Assembly plugin) { if (!plugins.Contains(plugin)) plugins.Add(plugin); }

    /// <summary>Forgets which once-addons ran, as a fresh start of the game does.</summary>
    public static void Reset() { createdOnce.Clear(); }

    public static void LoadScene(KSPAddon.Startup scene)
    {
        Engine.UnloadScene();
        foreach (Assembly asm in plugins)
            foreach (Type type in asm.GetTypes())
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != scene || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                if (addon.once && !createdOnce.Add(type)) continue;
                new GameObject(type.Name).AddComponent(type);
            }
    }
}

public static class KSPUtil
{
    /// <summary>The game folder.</summary>
    public static string ApplicationRootPath { get; set; } = "";
}

public class Game
{
    public int Seed;
}

public class UISkinDef { }

public static class HighLogic
{
    static GUISkin skin;
    public static Game CurrentGame;
    public static GUISkin Skin { get { return skin ?? (skin = new GUISkin { name = "KSP window skin" }); } }
    public static UISkinDef UISkin { get; } = new UISkinDef();
}

public class PopupDialog
{
    /// <summary>Every dialog shown, title and message.</summary>
    public static readonly List<string> Shown = new List<string>();

    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message,
        string buttonMessage, bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        // This stub only records and prints the dialog, unlike the game, which shows a dialog
        // window on screen. The returned object is empty, and no button can be pressed.
        string text = "[DIALOG] " + title + ": " + message.Replace("\n", " ") + " [" + buttonMessage + "]";
        Shown.Add(text);
        Console.WriteLine(text);
        return new PopupDialog();
    }
}

public class KeyBinding
{
    public KeyCode primary;
    public KeyBinding(KeyCode primary) { this.primary = primary; }
    public bool GetKey(bool ignoreInputLock = false) { return Input.GetKey(primary); }
}

public static class GameSettings
{
    public static KeyBinding MODIFIER_KEY = new KeyBinding(KeyCode.LeftAlt);
}

[Flags]
public enum ControlTypes : ulong { None = 0, CAMERACONTROLS = 1UL << 17 }

public static class InputLockManager
{
    /// <summary>The locks set, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes controlTypes, string lockID)
    {
        Locks[lockID] = controlTypes;
        return controlTypes;
    }

    public static void RemoveControlLock(string lockID) { Locks.Remove(lockID); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public struct HostedFromToAction<A, B>
    {
        public A host;
        public B from, to;
        public HostedFromToAction(A host, B from, B to) { this.host = host; this.from = from; this.to = to; }
    }

    public static EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static EventData<HostedFromToAction<Vessel, CelestialBody>> onVesselSOIChanged = new EventData<HostedFromToAction<Vessel, CelestialBody>>();
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public static double Dot(Vector3d lhs, Vector3d rhs) { return lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z; }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
}

/// <summary>The terrain of a body: the host hands it a height function.</summary>
public class PQS
{
    public bool isActive = true;
    public double radius;
    /// <summary>Metres above the datum for a unit direction in the body's frame.</summary>
    public Func<Vector3d, double> terrain;

    public double GetSurfaceHeight(Vector3d radialVector)
    {
        double m = radialVector.magnitude;
        return radius + terrain(new Vector3d(radialVector.x / m, radialVector.y / m, radialVector.z / m));
    }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public bool atmosphere;
    public PQS pqsController;
    public CelestialBody referenceBody;
    public GameObject scaledBody;

    public Vector3d position { get { return transform.position; } }

    /// <summary>The world-space unit normal at a latitude and longitude in degrees.</summary>
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Math.PI / 180.0, lo = lon * Math.PI / 180.0;
        var local = new Vector3((float)(Math.Cos(la) * Math.Cos(lo)), (float)Math.Sin(la), (float)(Math.Cos(la) * Math.Sin(lo)));
        return transform.rotation * local;
    }

    public double TerrainAltitude(double latitude, double longitude, bool allowNegative = false)
    {
        if (pqsController == null) return 0.0;
        Vector3d n = GetSurfaceNVector(latitude, longitude);
        Vector3 local = Quaternion.Inverse(transform.rotation) * (Vector3)n;
        double h = pqsController.GetSurfaceHeight(local) - Radius;
        return allowNegative ? h : Math.Max(h, 0.0);
    }
}

public class Vessel : MonoBehaviour
{
    public double altitude;
    public CelestialBody mainBody;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; set; }
    public static List<CelestialBody> Bodies { get; } = new List<CelestialBody>();
    public static CelestialBody currentMainBody;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    void Awake() { fetch = this; }
}

public class MapObject
{
    public CelestialBody celestialBody;
    public Vessel vessel;
}

public class PlanetariumCamera : MonoBehaviour
{
    public static PlanetariumCamera fetch;
    public MapObject target;
    void Awake() { fetch = this; }
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    void Awake() { fetch = this; }
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

public static class ScaledSpace
{
    public static float ScaleFactor { get { return 6000f; } }
}
