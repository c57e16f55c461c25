/*
 * Each test writes an EVE_CLOUDS config into a fresh folder, runs to flight and checks how the
 * cloud add-on hides the aurora. The checks cover the cloud top and base sent to the aurora
 * material, the blit material's _CloudOcclusion and _Cloud2DOn switches, and the DrawRenderer
 * commands that paint flat layers into the black and white opacity buffers. AuroraCloudTops is
 * also tested directly on a config spread over several bodies. The case without the add-on runs
 * the host as a child process and reads its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RVA;
using RVA.Host;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RVA.Tests
{
    /// <summary>Clouds (job 10): the cloud add-on's configs, its volumetrics buffer and its flat layers.</summary>
    public class CloudTests
    {
        // One volumetric layer (fade end given or not) and one flat layer on Kerbin.
        static string Config(string fade) => @"EVE_CLOUDS
{
    OBJECT
    {
        name = kerbin-cumulus
        body = Kerbin
        altitude = 3000
        layerRaymarchedVolume
        {
            " + fade + @"
            cloudTypes
            {
                Cumulus { minAltitude = 1500
                          maxAltitude = 8000
                          density = 0.8 }
            }
        }
    }
    OBJECT
    {
        name = kerbin-cirrus
        body = Kerbin
        altitude = 12000
        layer2D { macroCloudMaterial { _Color = 1,1,1,1 } }
    }
}
";

        /// <summary>
        /// With an empty fade the volumetric layer has no scaledFadeEndAltitude line; the folder
        /// then gets 60 flight frames.
        /// </summary>
        static World Flight(string fade)
        {
            string dir = Game.NewFolder();
            Game.Write(dir, "GameData/EVE/clouds.cfg", Config(fade));
            World w = Game.AfterMenu(dir);
            w.Flight(60);
            return w;
        }

        /// <summary>
        /// Single fails unless exactly one AuroraRenderer targets the flight camera.
        /// </summary>
        static AuroraRenderer Local(World w) =>
            UnityEngine.Object.FindObjectsOfType<AuroraRenderer>().Single(r => r.TargetCamera == w.FlightCamera);

        /// <summary>
        /// Buffers are found by name on AfterForwardAlpha; Single also fails if a buffer is
        /// attached twice.
        /// </summary>
        static CommandBuffer Buffer(Camera cam, string name) =>
            cam.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single(b => b.name == name);

        static string[] Draws(CommandBuffer cb) => cb.Commands.Where(c => c.StartsWith("DrawRenderer")).ToArray();

        [Fact]
        public void WithTheAddOnTheAuroraIsHiddenBehindCloudTopsVolumetricsAndFlatLayers()
        {
            World w = Flight("scaledFadeEndAltitude = 100000");
            string log = Game.Log();
            // The top is the cumulus maxAltitude of 8000 m and the base its minAltitude of 1500 m.
            // The cloud top is logged as 8.5 km, 0.5 km above the layer top. The 100000 m fade end
            // lies above the camera, which flies at 80 km.
            Assert.Contains("EVE volumetrics on Kerbin: 1 layer, top 8.0 km (kerbin-cumulus, cloudTypes), base 1.5 km; cloud top 8.5 km; volumetrics off above 100 km", log);

            AuroraRenderer r = Local(w);
            Assert.Equal(8500f, r.auroraMaterial.GetFloat("_CloudTopAlt"), 2);
            Assert.Equal(1500f, r.auroraMaterial.GetFloat("_CloudBaseAlt"), 2);
            Assert.Contains("cloud occlusion volumetrics per pixel (EVE buffer) with the horizon boost", r.Status);
            // An empty OcclusionIdle means nothing stopped the volumetrics read this frame.
            Assert.Equal("", r.OcclusionIdle);
            Assert.Contains("EVE flat cloud layers on Kerbin: 1 (0 in scaled space)", log);
            // Two 960x540 buffers are made for flat layers: the black one bound as _Cloud2DBlack
            // and a white one.
            Assert.Contains("flat cloud opacity buffers 960x540 x2", log);
            Assert.DoesNotContain("volumetrics buffer not read", log);

            var blit = Game.Get<Material>(r, "blitMaterial");
            Assert.Equal(1f, blit.GetFloat("_Cloud2DOn"));
            Assert.Equal(1f, blit.GetFloat("_CloudOcclusion"));
            Assert.Equal("RVA_cloud2D_black", blit.GetTexture("_Cloud2DBlack").name);
            // The flat layer drawn into the black and the white buffer, before the aurora itself.
            CommandBuffer render = Buffer(w.FlightCamera, "RVA render");
            // The single flat layer, kerbin-cirrus, is drawn once into each buffer, which gives
            // two identical DrawRenderer commands.
            Assert.Equal(new[] { "DrawRenderer EVE kerbin-cirrus mesh kerbin-cirrus pass 0", "DrawRenderer EVE kerbin-cirrus mesh kerbin-cirrus pass 0" }, Draws(render));
            // Comparing the first indexes checks the order inside one buffer; a layer drawn after
            // the aurora's DrawMesh fails here.
            Assert.True(render.Commands.FindIndex(c => c.StartsWith("DrawRenderer")) < render.Commands.FindIndex(c => c.StartsWith("DrawMesh")));
            Assert.Equal(1, r.Cloud2DLayers);
        }

        [Fact]
        public void VolumetricsBufferIsNotReadAboveTheFadeOutOrWhileTheAddOnIsNotRenderingIt()
        {
            // No fade end in the config: the 55 km default, below the camera's 80 km.
            World w = Flight("");
            AuroraRenderer r = Local(w);
            // The log gives both heights, and flat layers stay on even though the volumetrics
            // buffer is skipped.
            Assert.Contains("[RVA:Renderer] volumetrics buffer not read (camera 80 km up, above the volumetrics fade-out at 55 km), flat layers only", Game.Log());
            Assert.Contains("cloud occlusion volumetrics buffer not read (camera 80 km up", r.Status);
            var blit = Game.Get<Material>(r, "blitMaterial");
            // _CloudOcclusion 0 turns off the volumetrics read in the blit, while _Cloud2DOn stays
            // 1.
            Assert.Equal(0f, blit.GetFloat("_CloudOcclusion"));
            Assert.Equal(1f, blit.GetFloat("_Cloud2DOn"));

            // A fade end above the camera, but the add-on's renderer stops drawing after it has drawn.
            w = Flight("scaledFadeEndAltitude = 100000");
            r = Local(w);
            blit = Game.Get<Material>(r, "blitMaterial");
            Assert.Equal(1f, blit.GetFloat("_CloudOcclusion"));
            // Clearing the add-on renderer's renderingEnabled flag stops it after it has drawn.
            // Two frames then let the aurora renderer see the change.
            w.FlightCamera.GetComponent<Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer>().renderingEnabled = false;
            w.Frames(2);
            // OcclusionIdle holds the reason the volumetrics were skipped, and the log line
            // repeats it.
            Assert.Equal("EVE is not rendering volumetrics on this camera this frame", r.OcclusionIdle);
            Assert.Equal(0f, blit.GetFloat("_CloudOcclusion"));
            Assert.Contains("volumetrics buffer not read (EVE is not rendering volumetrics on this camera this frame), flat layers only", Game.Log());
        }

        [Fact]
        public void FlatLayersInScaledSpaceAreDrawnOnTheScaledCameraAndDisabledOnesNotAtAll()
        {
            World w = Flight("scaledFadeEndAltitude = 100000");
            // The add-on's only flat layer is fetched, so the test can move it into scaled space
            // and later disable it.
            var layer = Game.Find<Atmosphere.CloudsPQS>().layer2D;
            CommandBuffer render = Buffer(w.FlightCamera, "RVA render");
            CommandBuffer scaled = Buffer(w.ScaledCamera, "RVA flat clouds (scaled)");
            // While the layer is not scaled, all its draws go into the flight camera's render
            // buffer.
            Assert.Empty(Draws(scaled));

            // The layer scan is kept for 3 s, then sees the layer in scaled space.
            layer.isScaled = true;
            w.Frames(200);
            Assert.Equal(2, Draws(scaled).Length);
            Assert.Empty(Draws(render));
            // The scaled camera clears both buffers; the flight camera then draws over them uncleared.
            Assert.Equal(2, scaled.Commands.Count(c => c.StartsWith("ClearRenderTarget")));
            int black = render.Commands.IndexOf("SetRenderTarget RVA_cloud2D_black");
            // No ClearRenderTarget sits between the black and white SetRenderTarget commands, so
            // the flight camera keeps what the scaled camera drew.
            Assert.StartsWith("SetRenderTarget RVA_cloud2D_white", render.Commands[black + 1]);
            Assert.Equal(1, Local(w).Cloud2DScaledLayers);

            // With _enabled false the next scan drops the layer, and neither camera draws it.
            layer._enabled = false;
            w.Frames(200);
            Assert.Contains("EVE flat cloud layers on Kerbin: 0 (0 in scaled space)", Game.Log());
            Assert.Empty(Draws(scaled));
            Assert.Empty(Draws(render));
        }

        [Fact]
        public void CloudTopScanRules()
        {
            string dir = Game.NewFolder();
            Game.Write(dir, "GameData/EVE/tops.cfg", @"EVE_CLOUDS
{
    OBJECT
    {
        name = low
        body = Kerbin
        layerRaymarchedVolume
        {
            scaledFadeStartAltitude = 20000
            scaledFadeEndAltitude = 40000
            cloudTypes
            {
                A { minAltitude = 2000
                    maxAltitude = 6000 }
                B { minAltitude = 1500
                    maxAltitude = 8000
                    density = 0.3 }
            }
        }
    }
    OBJECT
    {
        name = haze
        body = Kerbin
        scaledFadeEndAltitude = 90000
        layerRaymarchedVolume
        {
            raymarchingSettings { fxOnlyLayer = True }
            cloudTypes { A { minAltitude = 500
                             maxAltitude = 20000 } }
        }
    }
    OBJECT
    {
        name = thin
        body = Duna
        layerRaymarchedVolume
        {
            cloudTypes
            {
                A { minAltitude = -200
                    maxAltitude = 9000
                    density = 0 }
                B { maxAltitude = 9500
                    density = 0.5
                    density = 0 }
            }
        }
    }
    OBJECT
    {
        name = dust
        body = Duna
        altitude = 5000
        layerRaymarchedVolume { }
    }
    OBJECT
    {
        name = mist
        body = Eve
        layerRaymarchedVolume { cloudTypes { A { minAltitude = -300
                                                 maxAltitude = 4000 } } }
    }
    OBJECT
    {
        name = flat
        body = Mun
        layer2D { }
    }
}
");
            Game.Start(dir);

            // Highest occluding top and lowest occluding base; the fx-only layer neither tops nor
            // bases, but its higher fade end (object level, default start) is the body's.
            Assert.True(AuroraCloudTops.TryGet("kerbin", out var k));
            // On Kerbin, low and haze make 2 layers, with haze the 1 fx layer. The top is
            // max(6000, 8000) = 8000 from low's type B, and haze's 20000 is ignored. The base is
            // min(2000, 1500) = 1500.
            Assert.Equal((2, 1, 8000f, "low", true, 1500f), (k.layers, k.fxLayers, k.topMetres, k.topLayer, k.fromCloudTypes, k.baseMetres));
            // Haze's object-level fade end of 90000 beats low's 40000. The start is the 30000
            // default, not low's 20000.
            Assert.Equal((90000f, 30000f, "haze"), (k.fadeEndMetres, k.fadeStartMetres, k.fadeLayer));

            // Zero density in every type: not occluding. No cloud types: the object's altitude.
            Assert.True(AuroraCloudTops.TryGet("Duna", out var d));
            // On Duna, thin and dust make 2 layers, and thin, with zero density in every type,
            // counts as the fx layer. B's later density = 0 overrides its 0.5. Dust has no cloud
            // types, so its 5000 m altitude is the top, and with no base found the value is -1.
            Assert.Equal((2, 1, 5000f, "dust", false, -1f), (d.layers, d.fxLayers, d.topMetres, d.topLayer, d.fromCloudTypes, d.baseMetres));
            Assert.Equal((55000f, 30000f), (d.fadeEndMetres, d.fadeStartMetres));
            var s = new AuroraSettings();
            // A 5000 m top gives a 5.5 km effective top, the same 0.5 km step as on Kerbin. With
            // no layer base the effective base is expected at 0.55 km.
            Assert.Equal(5.5f, AuroraCloudTops.EffectiveKm(s, "Duna"), 3);
            Assert.Equal(0.55f, AuroraCloudTops.EffectiveBaseKm(s, "Duna"), 3);
            Assert.Contains("top 5.0 km (dust, layer altitude only); cloud top 5.5 km", AuroraCloudTops.Describe(s, "Duna"));

            // A negative base is ground level.
            Assert.True(AuroraCloudTops.TryGet("Eve", out var e));
            Assert.Equal(0f, e.baseMetres);
            Assert.Equal(0f, AuroraCloudTops.EffectiveBaseKm(s, "Eve"));

            // Without auto the setting decides; a body with only flat layers has no volumetrics.
            s.cloudTopAuto = false;
            // With cloudTopAuto off, EffectiveKm returns cloudTopKm unchanged, even for Kerbin,
            // which does have volumetrics.
            Assert.Equal(s.cloudTopKm, AuroraCloudTops.EffectiveKm(s, "Kerbin"));
            Assert.False(AuroraCloudTops.TryGet("Mun", out _));
            Assert.Equal("no EVE volumetrics on Mun; cloud top from the setting, 12.0 km", AuroraCloudTops.Describe(s, "Mun"));
        }

        [Fact]
        public void WithoutTheAddOnBothCloudPassesAreOff()
        {
            // Once loaded, the add-on's assembly stays in this process, so the host runs in its own.
            string dir = Game.NewFolder();
            // DOTNET_HOST_PATH names the dotnet executable when it is set; otherwise "dotnet" is
            // resolved from the path. Redirecting stdout requires UseShellExecute to be false.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Host.dll runs on a fresh folder with no EVE config, through the menu for 10 frames
            // and flight for 60.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--game", dir, "menu", "10", "flight", "60" })
                start.ArgumentList.Add(a);
            using Process p = Process.Start(start);
            string output = p.StandardOutput.ReadToEnd();
            // The output is read to the end before waiting, so a full pipe cannot stall the child;
            // the wait gives up after 60 s.
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("[RVA:Flight]   no EVE cloud configs found; cloud top from the setting, 12.0 km", output);
            Assert.Contains("camera 'Camera 00'", output);
            // Without the add-on, both the volumetrics and the flat layers are off, and no
            // flat-layer scan is logged.
            Assert.Contains("cloud occlusion no EVE volumetrics on any camera; flat layers off (EVE (Atmosphere.dll) not loaded)", output);
            Assert.DoesNotContain("EVE flat cloud layers", output);
        }
    }
}
