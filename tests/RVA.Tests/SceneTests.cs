/*
 * Drives the plug-in through the host's menu, flight, map view and tracking-station scenes, then
 * checks the aurora objects each scene leaves behind. Each test starts a fresh game through
 * Game.AfterMenu, optionally from a folder whose files were written first, then advances frames
 * before it inspects materials, renderer status, camera command buffers and the log. The checks
 * cover the chosen radius, the render mode, and whether rebuilds happen on SOI change, vessel
 * change or polling, along with the scaled-space copy. Most tests end by requiring that no engine
 * exceptions were raised.
 */
using System.Linq;
using RVA;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RVA.Tests
{
    /// <summary>The plug-in's addons in each scene of the host's world.</summary>
    public class SceneTests
    {
        /// <summary>
        /// Reads the local flight renderer's material, which the direct-mode test compares by
        /// identity with the sphere's material.
        /// </summary>
        static Material LocalMaterial() { return Game.Find<RVAFlightSetup>().Renderer.auroraMaterial; }

        [Fact]
        public void MenuAuroraIsBuiltOnTheMenuPlanetSizedFromItsMesh()
        {
            Game.AfterMenu(frames: 30);
            var menu = Game.Find<RVAMainMenuSetup>();
            // The menu setup keeps its material in a non-public field named "material", read here
            // by name.
            var material = Game.Get<Material>(menu, "material");
            // The menu mesh is a unit sphere scaled by 300, so the aurora's radius is 300 units.
            Assert.Equal(300f, material.GetFloat("_SphereRadius"), 3);
            // The base altitude scales with the radius, so it is 300 times Kerbin's
            // altBaseFraction.
            Assert.Equal(300f * AuroraConfigs.Get("Kerbin").altBaseFraction, material.GetFloat("_AltBase"), 3);
            Assert.Contains("[RVA:Menu] Kerbin: menu aurora built on 'Kerbin' (radius 300.0 units = 600 km", Game.Log());
            // The menu aurora draws through the main-menu camera, not a flight camera.
            Assert.Equal("MainMenuCamera", Game.Get<AuroraRenderer>(menu, "renderer").TargetCamera.name);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MainMenuOffInTheSettingsBuildsNoMenuAurora()
        {
            string dir = Game.NewFolder();
            // A settings file that only turns mainMenu off is enough to stop the menu aurora from
            // being built.
            Game.Write(dir, "GameData/RealisticVolumetricAurorae/PluginData/settings.cfg", "RVA_SETTINGS\n{\n\tmainMenu = false\n}\n");
            Game.AfterMenu(dir, 30);
            // With the menu aurora off, the material field stays null and the build message never
            // appears in the log.
            Assert.Null(Game.Get<Material>(Game.Find<RVAMainMenuSetup>(), "material"));
            Assert.DoesNotContain("menu aurora built", Game.Log());
        }

        [Fact]
        public void LocalAuroraInFlightIsFedFromTheSettingsAndDrivenEveryFrame()
        {
            var w = Game.AfterMenu();
            w.Flight(30);
            var flight = Game.Find<RVAFlightSetup>();
            Material m = LocalMaterial();
            Assert.Equal("Kerbin", flight.BodyName);
            // In flight the material uses Kerbin's full radius of 600000, while the menu uses its
            // 300-unit mesh.
            Assert.Equal(600000f, m.GetFloat("_SphereRadius"));
            Assert.Equal(AuroraConfigs.Get("Kerbin").brightness, m.GetFloat("_Brightness"));
            // Ten frames later _AnimTime must have grown, which shows the material is updated
            // every frame rather than only at build time.
            float anim = m.GetFloat("_AnimTime");
            w.Frames(10);
            Assert.True(m.GetFloat("_AnimTime") > anim);
            // The Sun lies along +x from Kerbin, and Kerbin is not eclipsed.
            Vector4 sun = m.GetVector("_SunDir");
            Assert.Equal(1f, sun.x, 3);
            Assert.Equal(1f, sun.w);
            Assert.NotNull(m.GetTexture("_MeanderTex"));

            // Low-res mode: both command buffers on the flight camera, recorded this frame.
            Assert.Contains("low-res mode: RT", flight.Renderer.Status);
            Assert.Contains("camera 'Camera 00'", flight.Renderer.Status);
            CommandBuffer[] buffers = w.FlightCamera.GetCommandBuffers(CameraEvent.AfterForwardAlpha);
            // Order matters: the render buffer fills the low-resolution target, and the composite
            // buffer then blits it onto the frame.
            Assert.Equal(new[] { "RVA render", "RVA composite" }, buffers.Select(b => b.name));
            Assert.Contains(buffers[0].Commands, c => c.StartsWith("DrawMesh Sphere RVA/Aurora pass 0"));
            Assert.Contains(buffers[1].Commands, c => c.StartsWith("Blit ") && c.Contains("RVA/AuroraBlit pass 0"));
            Assert.Contains("Flight setup done, Alt+F8 opens the tuning window", Game.Log());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WithoutTheBlitShaderTheLocalAuroraDrawsInDirectMode()
        {
            string dir = Game.NewFolder();
            // This bundle listing holds only the RVA/Aurora shader, so no blit shader can be
            // found.
            Game.Write(dir, "GameData/RealisticVolumetricAurorae/Bundles/rva_shaders", "assets/rva/aurora.shader RVA/Aurora _RVAShaderBuild=1132\n");
            var w = Game.AfterMenu(dir);
            w.Flight(30);
            Assert.Contains("No 'RVA/AuroraBlit' shader in the bundle", Game.Log());
            // Without the blit shader the renderer falls back to direct mode, drawing at full
            // resolution without command buffers.
            Assert.StartsWith("DIRECT full-res mode", Game.Find<RVAFlightSetup>().Renderer.Status);
            Assert.Empty(w.FlightCamera.GetCommandBuffers(CameraEvent.AfterForwardAlpha));
            // In direct mode the volume is a child object of the flight camera named
            // AuroraVolumeDirect, with a MeshRenderer and no collider.
            var sphere = w.FlightCamera.transform.Find("AuroraVolumeDirect");
            Assert.Same(LocalMaterial(), sphere.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Null(sphere.GetComponent<Collider>());
        }

        [Fact]
        public void MainBodyChangeRebuildsBySoiEventVesselEventOrPoll()
        {
            var w = Game.AfterMenu();
            w.Flight(30);
            // Mun has no RVA_AURORA preset in this folder, so the SOI change tears the aurora down
            // and Built turns false.
            w.Soi("Mun");
            w.Frames(1);
            var flight = Game.Find<RVAFlightSetup>();
            Assert.Contains("Main body changed: Kerbin -> Mun", Game.Log());
            Assert.Contains("Main body Mun: no RVA_AURORA config, no local aurora", Game.Log());
            Assert.False(flight.Built);

            // A vessel switch to one orbiting Kerbin rebuilds at once.
            var other = new GameObject("Other vessel").AddComponent<Vessel>();
            other.mainBody = w.Kerbin;
            // Firing onVesselChange by hand rebuilds after one frame, without waiting for any
            // poll.
            GameEvents.onVesselChange.Fire(other);
            w.Frames(1);
            Assert.True(flight.Built);
            Assert.Equal("Kerbin", flight.BodyName);

            // A missed event: the 60-frame poll finds the new main body.
            w.Vessel.mainBody = w.Mun;
            w.Frames(61);
            Assert.Equal("Mun", flight.BodyName);
        }

        [Fact]
        public void MapViewSwitchesTheScaledSpaceRendererOnAndOff()
        {
            var w = Game.AfterMenu();
            w.Flight(30);
            AuroraRenderer map = Game.Find<RVAFlightSetup>().Scaled.Renderer;
            // The scaled-space renderer exists from the flight setup but stays idle until map view
            // opens.
            Assert.False(map.renderingEnabled);
            w.Map(true);
            w.Frames(2);
            Assert.True(map.renderingEnabled);
            Assert.Equal("Camera ScaledSpace", map.TargetCamera.name);
            Assert.Contains(w.ScaledCamera.GetCommandBuffers(CameraEvent.AfterForwardAlpha)[0].Commands, c => c.StartsWith("DrawMesh"));
            // The scaled copy follows the local material at 1/6000 scale.
            Assert.Equal(100f, map.auroraMaterial.GetFloat("_SphereRadius"), 3);
            w.Map(false);
            w.Frames(2);
            Assert.False(map.renderingEnabled);
            // After map view closes, the scaled camera keeps its buffer but the buffer is left
            // empty.
            Assert.Empty(w.ScaledCamera.GetCommandBuffers(CameraEvent.AfterForwardAlpha)[0].Commands);
        }

        [Fact]
        public void TrackingStationBuildsTheAuroraOnKerbinsScaledModel()
        {
            var w = Game.AfterMenu();
            w.Tracking(30);
            // In the tracking station only scaled copies are built, one per configured body, so
            // LocalRenderer is null.
            Assert.Contains("[RVA:Tracking] Tracking station: 1 aurora(e) ready", Game.Log());
            var instance = Game.Find<ScaledAuroraInstance>();
            Assert.Equal("Kerbin", instance.BodyName);
            Assert.Null(instance.LocalRenderer);
            // The copy hangs under Kerbin's scaled body as RVA_scaled_Kerbin and renders through
            // the scaled-space camera.
            Transform scaled = w.Kerbin.scaledBody.transform.Find("RVA_scaled_Kerbin");
            Assert.NotNull(scaled);
            Assert.Equal("Camera ScaledSpace", scaled.GetComponent<AuroraRenderer>().TargetCamera.name);
        }
    }
}
