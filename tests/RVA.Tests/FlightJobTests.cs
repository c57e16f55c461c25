/*
 * Tests the jobs the flight scene drives alongside the local aurora: distant aurorae on other
 * bodies, Kerbin's shadow and the daylight fade, the vessel light, the storm scheduler, the
 * terrain map and its file, and diagnostics. Every folder adds Mun and Duna presets through a
 * separate GameData config. Settings overrides are written as an RVA_SETTINGS node. The tests
 * reach private fields through Game.Get and check per-frame work through log lines and command
 * buffers.
 */
using System;
using System.IO;
using System.Linq;
using RVA;
using RVA.Host;
using UnityEngine;
using Xunit;

namespace RVA.Tests
{
    /// <summary>The jobs that ride on the flight scene, in a game with Mun and Duna presets added by the player.</summary>
    public class FlightJobTests
    {
        /// <summary>
        /// When settings is given, it replaces the plugin's settings.cfg with a node holding that
        /// text, for example "vesselLight = false".
        /// </summary>
        static string Folder(string settings = null)
        {
            string dir = Game.NewFolder();
            Game.Write(dir, "GameData/MoreAurorae/bodies.cfg", "RVA_AURORA\n{\n\tbody = Mun\n}\nRVA_AURORA\n{\n\tbody = Duna\n}\n");
            if (settings != null) Game.Write(dir, "GameData/RealisticVolumetricAurorae/PluginData/settings.cfg", "RVA_SETTINGS\n{\n" + settings + "\n}\n");
            return dir;
        }

        static RVAFlightSetup Setup() { return Game.Find<RVAFlightSetup>(); }
        static Material LocalMaterial() { return Game.Get<Material>(Setup(), "material"); }

        /// <summary>Whether the renderer recorded the aurora volume this frame.</summary>
        static bool Draws(AuroraRenderer r)
        {
            // Only a DrawMesh with the RVA/Aurora shader's pass 0 counts; other commands in
            // cbRender are ignored.
            return Game.Get<UnityEngine.Rendering.CommandBuffer>(r, "cbRender").Commands.Any(c => c.StartsWith("DrawMesh") && c.EndsWith("RVA/Aurora pass 0"));
        }

        [Fact]
        public void DistantAuroraeAreDrawnInFlightOrInTheMapHiddenByKerbinAndCulledWhenSmall()
        {
            var w = Game.AfterMenu(Folder());
            w.Flight(120);
            string log = Game.Log();
            // Each distant body gets a scaled-space renderer plus one on the flight camera, and
            // the seed may be negative, hence -?.
            Assert.Matches(@"\[RVA:Distant\] Mun: aurora built \(scaled radius 33\.3 units, seed -?\d+, flight-camera renderer too\)", log);
            Assert.Matches(@"\[RVA:Distant\] Duna: aurora built \(scaled radius 53\.3 units, seed -?\d+, flight-camera renderer too\)", log);

            ScaledAuroraInstance mun = Setup().DistantFor("Mun"), duna = Setup().DistantFor("Duna");
            Assert.True(mun.Visible);
            // lastAngleDeg is the apparent size that culling compares with 0.5°; Mun must be above
            // that limit but still small.
            Assert.InRange(Game.Get<float>(mun, "lastAngleDeg"), 0.5f, 5f);
            // Status starts with that angle to one decimal, so its format must match
            // ToString("F1").
            Assert.StartsWith(Game.Get<float>(mun, "lastAngleDeg").ToString("F1") + "°, flight camera", mun.Status);
            Assert.Same(mun.LocalRenderer, mun.Renderer);
            Assert.Same(w.FlightCamera, mun.LocalRenderer.TargetCamera);
            Assert.True(Draws(mun.LocalRenderer));
            // Only one renderer draws at a time: the local one in flight, and the Driver's
            // scaled-space one in the map.
            Assert.False(Draws(mun.Driver.Renderer));

            Assert.False(duna.Visible);
            // Duna appears as 0.00°, below the 0.50° limit, so neither of its renderers draws.
            Assert.Equal("culled (0.00° < 0.50°)", duna.Status);
            Assert.False(Draws(duna.LocalRenderer) || Draws(duna.Driver.Renderer));

            // Kerbin occludes: its terrain scan has run, and the sphere sits on its datum while the
            // horizon is inside the flight camera's depth reach.
            Assert.Same(w.Kerbin, mun.occluder);
            Assert.True(ScaledAuroraInstance.TerrainScanDone(w.Kerbin));
            double peak = ScaledAuroraInstance.TerrainMax(w.Kerbin);
            Assert.InRange(peak, 2500.0, 3100.0);
            Assert.Contains($"[RVA] Kerbin: highest terrain {peak:F0} m above the datum (occluder sphere)", log);
            Assert.Contains($"[RVA:Distant] Mun: occluder Kerbin datum 600000 m, highest terrain {peak:F0} m, sphere datum + 0 m", log);
            Vector4 occ = mun.LocalRenderer.auroraMaterial.GetVector("_Occluder");
            // w holds Kerbin's datum radius of 600000 m with no terrain margin, as the "datum + 0
            // m" log line says. xyz has a length of 12000 km.
            Assert.Equal(600000f, occ.w);
            Assert.Equal(12000f, new Vector3(occ.x, occ.y, occ.z).magnitude / 1000f, 0);

            // In the map the scaled-space renderer draws, and its sphere keeps the terrain margin.
            w.Map(true);
            w.Frames(2);
            Assert.True(mun.Visible);
            Assert.Same(mun.Driver.Renderer, mun.Renderer);
            Assert.Contains("°, scaled space: ", mun.Status);
            Assert.True(Draws(mun.Driver.Renderer));
            Assert.False(Draws(mun.LocalRenderer));
            Assert.Same(w.Kerbin.scaledBody.transform, mun.Driver.Renderer.occluder);
            // In scaled space the sphere radius is the datum plus 1.15 times the peak plus 100 m.
            // For a 2800 m peak that is 600000 + 3220 + 100 = 603320 m, compared after multiplying
            // back by ScaleFactor.
            Assert.Equal(600000.0 + peak * 1.15 + 100.0, mun.Driver.Renderer.occluderRadius * ScaledSpace.ScaleFactor, 0);
            Assert.Equal("culled (0.00° < 0.50°)", duna.Status);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheMunInKerbinsShadowLiftsTheDaylightFadeAndKerbinDoesNot()
        {
            var w = Game.AfterMenu(Folder());
            w.Flight(30);
            Vector4 sun = LocalMaterial().GetVector("_SunDir");
            // w is 1 while the sun lights the body and 0 once it is in Kerbin's shadow with the
            // daylight fade lifted.
            Assert.Equal(1f, sun.w);
            Assert.True(sun.x > 0.99f);
            // Seen from Kerbin, the distant Mun is in the shadow already.
            Assert.Equal(0f, Setup().DistantFor("Mun").Material.GetVector("_SunDir").w);
            Assert.Contains("[RVA:Distant] Mun: in Kerbin's shadow, daylight fade lifted", Game.Log());
            Assert.DoesNotContain("[RVA:Flight] Kerbin: in", Game.Log());

            // After the switch to the Mun's sphere of influence, five frames move Setup().Body to
            // the Mun, which takes the shadow value, while Kerbin, now distant, stays lit.
            w.Soi("Mun");
            w.Frames(5);
            Assert.Same(w.Mun, Setup().Body);
            Assert.Equal(0f, LocalMaterial().GetVector("_SunDir").w);
            Assert.Contains("[RVA:Flight] Mun: in Kerbin's shadow, daylight fade lifted", Game.Log());
            Assert.Equal(1f, Setup().DistantFor("Kerbin").Material.GetVector("_SunDir").w);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheVesselUnderTheOvalAtNightIsLitFromTheAuroraBelowIt()
        {
            var w = Game.AfterMenu(Folder());
            w.Flight(120);
            w.Keys("LeftAlt+F8");
            w.Frames(1);
            AuroraVesselLight vl = Setup().VesselLight;
            // Only the enabled entries of the private lights array are checked.
            Light[] lights = Game.Get<Light[]>(vl, "lights").Where(l => l.enabled).ToArray();
            Assert.NotEmpty(lights);
            Vector3 vessel = w.Vessel.transform.position, up = (vessel - w.Kerbin.transform.position).normalized;
            foreach (Light l in lights)
            {
                Vector3 to = l.transform.position - vessel;
                // Each light sits 50000 m from the vessel, within 0.5 m.
                Assert.Equal(50000f, to.magnitude, 0);
                // The emitting band (under 68 km for Kerbin) lies below the vessel at 80 km.
                Assert.True(Vector3.Dot(to.normalized, up) < 0f);
                Assert.True(l.intensity > 0.005f);
                // Its colour is the material's bottom colour, brightest channel at 1.
                Assert.Equal(new Color(0.4f, 1f, 0.192f, 1f).ToString(), l.color.ToString());
            }

            Assert.Contains("   " + lights.Length + " light(s): ", w.Window());
            w.Click("Log the light to KSP.log for 10 s");
            // 601 frames cover the 10 s of logging. Accepting 599 to 601 per-frame lines allows a
            // frame at either end to fall outside the window.
            w.Frames(601);
            string file = File.ReadAllText(Path.Combine(w.GameDir, "KSP.log"));
            Assert.Contains("[RVA:VesselLight] logging every frame for 10 s", file);
            int perFrame = file.Split('\n').Count(l => l.Contains("[RVA:VesselLight] f") && l.Contains("| L0 w"));
            Assert.InRange(perFrame, 599, 601);
            Assert.Contains("[RVA:VesselLight] logged " + perFrame + " frames", file);
            Assert.Empty(Engine.Exceptions);

            // A second game with vesselLight = false must report "off" and create no lights at
            // all.
            w = Game.AfterMenu(Folder("vesselLight = false"));
            w.Flight(60);
            Assert.Equal("off", Setup().VesselLight.Status);
            Assert.DoesNotContain(Game.Log().Split('\n'), l => l.Contains("lights created"));
        }

        [Fact]
        public void AStormRisesPeaksAndFadesThenTheQuietReturns()
        {
            // A short average quiet lets a full storm start and end within the 6000-frame cap.
            var w = Game.AfterMenu(Folder("averageQuietDuration = 2"));
            w.Flight(1);
            AuroraStormScheduler storm = Setup().Storm;
            Material m = LocalMaterial();
            string[] watched = { "_Activity", "_AnimSpeed", "_AltTop", "_Arc2Fade" };
            var top = new float[watched.Length];
            // phases records each new phase index as a digit, starting from the quiet 0. The loop
            // stops once a return from 3 to 0 is seen.
            string phases = "0";
            for (int f = 0; f < 6000 && !phases.EndsWith("30"); f++)
            {
                w.Frames(1);
                // Subtracting '0' turns the last recorded digit back into a number, which works
                // only while phase indexes stay below 10.
                if (storm.PhaseIndex != phases[phases.Length - 1] - '0') phases += storm.PhaseIndex;
                // top keeps the largest value each watched property reaches over the whole storm.
                for (int i = 0; i < watched.Length; i++) top[i] = Math.Max(top[i], m.GetFloat(watched[i]));
            }
            Assert.Equal("01230", phases);
            // Back in the quiet: the quiet values, the extra arc faded out.
            float[] quiet = watched.Select(n => m.GetFloat(n)).ToArray();
            Assert.Equal(0.1513f, quiet[0], 4);
            Assert.Equal(0f, quiet[3]);
            Assert.Equal(1f, top[3]);
            // Every watched property must peak more than 5% above its quiet value; _Arc2Fade goes
            // from 1 at the peak back to 0.
            for (int i = 0; i < watched.Length; i++) Assert.True(top[i] > quiet[i] * 1.05f, watched[i]);
            Assert.StartsWith("quiet, next storm in", storm.Status);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheTerrainMapIsBuiltOverFramesSavedAndLoadedAsTheGroundTest()
        {
            string dir = Folder();
            var w = Game.AfterMenu(dir);
            w.Flight(10);
            AuroraTerrainMap map = AuroraTerrainMap.Peek(w.Kerbin);
            // Ten flight frames in, the map is only partly built: not ready, with progress above
            // zero and below 0.99.
            Assert.False(map.Ready);
            Assert.InRange(map.Progress, 1e-6f, 0.99f);
            for (int f = 0; f < 10000 && !map.Ready; f++) w.Frames(1);
            Assert.True(map.Ready);
            string file = Path.Combine(dir, "GameData/RealisticVolumetricAurorae/PluginData/terrain/Kerbin.rvaterrain");
            // The file is 220 header bytes plus two bytes for each of the 1024 x 512 heights: 220
            // + 1048576 = 1048796 bytes, logged as 1024 KB.
            Assert.Equal(220 + 1024 * 512 * 2, new FileInfo(file).Length);
            Assert.Contains("[RVA:Terrain] Kerbin: terrain map saved to PluginData/terrain/Kerbin.rvaterrain (1024 KB)", Game.Log());
            w.Frames(1);
            AuroraRenderer r = Setup().Renderer;
            Assert.True(r.planetModelOn);
            // One frame after the map is ready, the renderer holds the shared Sphere mesh and the
            // map's texture.
            Assert.Same(AuroraTerrainMap.Sphere, r.occluderMesh);
            Assert.Same(map.Texture, r.occluderHeightMap);
            // The built heights are cloned so they can be compared with the heights read back from
            // disk.
            float[] built = (float[])map.heights.Clone();

            w = Game.AfterMenu(dir);
            w.Flight(2);
            map = AuroraTerrainMap.Peek(w.Kerbin);
            Assert.True(map.Ready);
            Assert.Contains("[RVA:Terrain] Kerbin: terrain map 1024x512 ready (from PluginData/terrain)", Game.Log());
            Assert.Same(map.Texture, Setup().Renderer.occluderHeightMap);
            // Heights read back must match within max|h| / 32000, the rounding from storing each
            // one in two bytes; a 3000 m peak gives about 0.094 m. Every 997th height is sampled.
            float step = built.Max(h => Math.Abs(h)) / 32000f;
            Assert.All(Enumerable.Range(0, built.Length).Where(i => i % 997 == 0), i => Assert.Equal(built[i], map.heights[i], step));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ATerrainFileThatNoLongerFitsIsNotUsedAndTheMapIsBuiltAgain()
        {
            // A good file first, built as flight builds it.
            string dir = Folder();
            // The game is started without flight, and the loop calls AuroraTerrainMap.Work after
            // each Engine.Frame to drive the build by hand.
            var w = Game.Start(dir);
            AuroraTerrainMap map = AuroraTerrainMap.Get(w.Kerbin);
            while (!map.Ready) { Engine.Frame(); AuroraTerrainMap.Work(); }
            string file = Path.Combine(dir, "GameData/RealisticVolumetricAurorae/PluginData/terrain/Kerbin.rvaterrain");
            byte[] good = File.ReadAllBytes(file);

            // Load writes the bytes to the map file, starts the game again on the same folder and
            // can swap in a new terrain function before Get reads the file.
            AuroraTerrainMap Load(byte[] bytes, Func<Vector3d, double> terrain = null)
            {
                File.WriteAllBytes(file, bytes);
                World again = Game.Start(dir);
                if (terrain != null) again.Kerbin.pqsController.terrain = terrain;
                return AuroraTerrainMap.Get(again.Kerbin);
            }

            Assert.True(Load(good).Ready);
            Assert.Contains("ready (from PluginData/terrain)", Game.Log());

            // The live terrain changed since the file was written: 150 m higher everywhere.
            Func<Vector3d, double> old = w.Kerbin.pqsController.terrain;
            // Every check point now reads 150 m above what the file holds, so the file is rejected
            // and a new build begins.
            map = Load(good, d => old(d) + 150.0);
            Assert.False(map.Ready);
            Assert.Matches(@"Kerbin: the terrain map on disk is for a different terrain \(\d+ m against \d+ m at check point \d+\); building a new one", Game.Log());
            Assert.Contains("[RVA:Terrain] Kerbin: building a 1024x512 terrain map", Game.Log());

            // Cut short in the heights, and in the header.
            Assert.False(Load(good.Take(good.Length - 2).ToArray()).Ready);
            Assert.Contains("[RVA:Terrain] Kerbin: building a 1024x512 terrain map", Game.Log());
            // At 100 bytes the file ends inside the 220-byte header, so reading it throws
            // EndOfStreamException, which is logged as a warning.
            Assert.False(Load(good.Take(100).ToArray()).Ready);
            Assert.Contains("[WRN] [RVA:Terrain] Kerbin: terrain map file not used (EndOfStreamException", Game.Log());

            // Another version or another radius; and heights all under the check points.
            byte[] bad = (byte[])good.Clone();
            // First the byte at offset 4 is changed, then a radius of 601000 m is written as a
            // double at offset 16; either change keeps the file from being used.
            bad[4] = 2;
            Assert.False(Load(bad).Ready);
            bad = (byte[])good.Clone();
            BitConverter.GetBytes(601000.0).CopyTo(bad, 16);
            Assert.False(Load(bad).Ready);
            bad = (byte[])good.Clone();
            // Zeroing everything after the header puts every height at the datum, below the check
            // points the header records.
            Array.Clear(bad, 220, bad.Length - 220);
            map = Load(bad);
            Assert.False(map.Ready);
            Assert.Matches(@"Kerbin: the terrain map on disk tops out at datum \+0 m, under its own check point \d+ \(\d+ m\); building a new one", Game.Log());

            // The map is built again and replaces the bad file.
            while (!map.Ready) { Engine.Frame(); AuroraTerrainMap.Work(); }
            // The rebuilt file matches the first one byte for byte, so building and saving from
            // the same terrain give the same output.
            Assert.Equal(good, File.ReadAllBytes(file));
        }

        [Fact]
        public void DiagnosticsRideOnTheLocalAuroraIdleAndReportAJumpWhenSwitchedOn()
        {
            var w = Game.AfterMenu(Folder("diagnostics = true"));
            w.Flight(30);
            AuroraDiagnostics diag = Setup().Diag;
            // Diagnostics shares the local renderer's GameObject and material instead of having
            // its own.
            Assert.Same(Setup().Renderer.gameObject, diag.gameObject);
            Assert.Same(LocalMaterial(), diag.auroraMaterial);
            Assert.False(diag.active);
            // Dev-only settings keys are ignored and logged, and nothing is recorded while
            // diagnostics is inactive.
            Assert.Contains("dev-only key(s) ignored by this build", Game.Log());
            Assert.Equal(0, diag.EventCount);

            diag.active = true;
            // Two frames after switching on let diagnostics hold the current values before the
            // material is changed.
            w.Frames(2);
            LocalMaterial().SetFloat("_NoiseScale", 5f);
            w.Frames(1);
            // Changing _NoiseScale from 2.5 to 5 between frames appears as a jump in Recent and in
            // the log, with its time and frame.
            Assert.Contains(diag.Recent, l => l.EndsWith("material jump _NoiseScale: 2.5000 -> 5.0000"));
            Assert.Matches(@"\[RVA:diag\] t=[\d.]+s f=\d+ material jump _NoiseScale: 2\.5000 -> 5\.0000", Game.Log());
            Assert.Empty(Engine.Exceptions);
        }
    }
}
