// Stand-in for the cloud add-on's types that the plug-in reaches by reflection (assembly
// "Atmosphere"), written for this project's host example and tests: only the fields the plug-in
// reads, with the types it checks. The host creates these objects from the add-on's configs.
using UnityEngine;

namespace Atmosphere
{
    /// <summary>A body's cloud layers.</summary>
    public class CloudsPQS : MonoBehaviour
    {
        public string body;
        public Clouds2D layer2D;
    }

    /// <summary>A flat cloud layer: its mesh object and material.</summary>
    public class Clouds2D
    {
        public GameObject CloudMesh;
        public Material cloudMaterial;
        public bool isScaled;
        public bool _enabled = true;
    }

    /// <summary>The volumetric clouds renderer on a camera; renderingEnabled is this frame's state.</summary>
    public class DeferredRaymarchedVolumetricCloudsRenderer : MonoBehaviour
    {
        public bool renderingEnabled;
    }
}
