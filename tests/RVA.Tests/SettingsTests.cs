/*
 * Checks how aurora settings are assembled from RVA_AURORA presets found anywhere under GameData
 * and from the mod's settings.cfg. Per-body presets are merged first; the settings file then
 * applies its top-level keys and its BODY nodes on top. Unparsable values, dev-only keys and
 * unknown bodies are counted in the log line. Save, Load, SyncGlobals, WritePresetFile and
 * ResetToPreset are tested as a round trip: values are rounded when written, dev-only keys are
 * never written, and a written preset becomes both what Reset returns to and what the next start
 * loads.
 */
using System.IO;
using RVA;
using UnityEngine;
using Xunit;

namespace RVA.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The path of settings.cfg relative to the game folder, the same place where
        /// AuroraSettings.FilePath points in these tests.
        /// </summary>
        const string SettingsCfg = "GameData/RealisticVolumetricAurorae/PluginData/settings.cfg";

        // A game folder with presets for Kerbin (shipped), Mun and Duna, and a settings file.
        static string WithPresets(string settings)
        {
            string dir = Game.NewFolder();
            // Two more presets for Duna and Mun; Kerbin's preset comes with the mod, so three
            // bodies are configured.
            Game.Write(dir, "GameData/Pack/more.cfg",
                "RVA_AURORA { body = Duna }\nRVA_AURORA { body = Mun }\n");
            // With a null argument no settings file is written, and only presets apply.
            if (settings != null) Game.Write(dir, SettingsCfg, settings);
            return dir;
        }

        [Fact]
        public void HandWrittenSettingsReachTheFlightAurora()
        {
            string dir = Game.NewFolder();
            Game.Write(dir, SettingsCfg, "// mine\nbrightness = 20\nexposure = bad\n");
            var w = Game.AfterMenu(dir);
            w.Flight(30);
            // "bad" cannot be read as a number, so exposure is counted as unparsable and skipped,
            // and only brightness is loaded.
            Assert.Contains("[LOG] [RVA] Settings: loaded 1 value(s) from " + AuroraSettings.FilePath + " (1 unparsable, skipped)", Game.Log());
            var material = Game.Get<Material>(Game.Find<RVAFlightSetup>(), "material");
            Assert.Equal(20f, material.GetFloat("_Brightness"));
        }

        [Fact]
        public void PresetsGoPerBodyByBodyBeforeNameJoinedAndHiddenWhenDisabled()
        {
            string dir = Game.NewFolder();
            // Sorts before the mod's own Kerbin.cfg, so Kerbin is seen last but still comes first.
            Game.Write(dir, "GameData/APack/Presets/auroras.cfg", @"
RVA_AURORA
{
	name = Duna
	body = Mun
	brightness = 5
	mainMenu = false
}
RVA_AURORA
{
	body = Duna
	brightness = 9
	stepLength = 0.008
}
RVA_AURORA
{
	name = duna
	latCenter = bad
	latWidth = 0.01
}
RVA_AURORA
{
	body = Eve
	enabled = false
	brightness = 2
}");
            Game.AfterMenu(dir);
            // Kerbin comes first even though it is read last, and the disabled Eve is left out of
            // Bodies.
            Assert.Equal(new[] { "Kerbin", "Mun", "Duna" }, AuroraConfigs.Bodies);
            // In the first node, body = Mun wins over name = Duna, so Mun gets brightness 5.
            Assert.Equal(5f, AuroraConfigs.Get("Mun").brightness);
            // mainMenu inside a preset leaves the global setting alone, so Global.mainMenu stays
            // true.
            Assert.True(AuroraConfigs.Global.mainMenu);
            // Lookup ignores case, so "DUNA" finds the body that was also joined from the name =
            // duna node.
            var duna = AuroraConfigs.Get("DUNA");
            Assert.Equal(9f, duna.brightness);
            Assert.Equal(0.01f, duna.latWidth);
            // latCenter = bad is skipped, so the preset's 0.65 stays while latWidth from the same
            // node applies.
            Assert.Equal(0.65f, duna.latCenter);
            // Unlike in settings.cfg, a preset may set stepLength, and 0.008 is kept.
            Assert.Equal(0.008f, duna.stepLength);
            Assert.False(AuroraConfigs.Has("Eve"));
            // A disabled body is absent from Has and Get, but Preset still returns its values.
            Assert.Null(AuroraConfigs.Get("Eve"));
            Assert.Equal(2f, AuroraConfigs.Preset("Eve").brightness);
            string log = Game.Log();
            Assert.Contains("  Duna: RVA_AURORA + RVA_AURORA (1 unparsable)", log);
            Assert.Contains("  Eve (disabled): RVA_AURORA", log);
            Assert.Contains("; bodies: Kerbin, Mun, Duna, Eve (disabled)", log);
        }

        [Fact]
        public void SettingsFileTopLevelToEveryBodyBodyNodesToTheirOwnBadAndDevOnlySkipped()
        {
            // mapView = perhaps and exposure = bad are unparsable; diagnostics and both known
            // stepLength entries are dev-only; the Eeloo node has no preset and is kept as
            // written.
            string dir = WithPresets(@"RVA_SETTINGS
{
	mainMenu = false
	mapView = perhaps
	diagnostics = true
	brightness = 20
	exposure = bad
	stepLength = 0.01
	BODY
	{
		name =  duna 
		brightness = 3
		colorLow = 1,0,0
		stepLength = 0.02
	}
	BODY
	{
		name = Eeloo
		brightness = 4
		stepLength = 0.03
		RING
		{
			size = 2
		}
	}
}");
            Game.AfterMenu(dir);
            string path = AuroraSettings.FilePath;
            // The four loaded values are mainMenu, top-level brightness, and Duna's brightness and
            // colorLow.
            Assert.Contains("Settings: loaded 4 value(s) from " + path + " (2 unparsable, skipped) (3 dev-only key(s) ignored by this build) (1 BODY node(s) for bodies without a preset, kept)", Game.Log());
            foreach (string b in new[] { "Kerbin", "Mun", "Duna" })
            {
                Assert.False(AuroraConfigs.Get(b).mainMenu);
                Assert.True(AuroraConfigs.Get(b).mapView);
                Assert.False(AuroraConfigs.Get(b).diagnostics);
                // Dev-only keys are ignored, so every body keeps diagnostics off and stepLength at
                // 0.0042, and the unparsable mapView stays true.
                Assert.Equal(0.0042f, AuroraConfigs.Get(b).stepLength);
            }
            Assert.Equal(20f, AuroraConfigs.Get("Kerbin").brightness);
            Assert.Equal(0.6822f, AuroraConfigs.Get("Kerbin").exposure);
            // Top-level brightness reaches Kerbin, while Mun keeps 14.9848 because it has no BODY
            // node.
            Assert.Equal(14.9848f, AuroraConfigs.Get("Mun").brightness);
            Assert.Equal(3f, AuroraConfigs.Get("Duna").brightness);
            Assert.Equal(new Color(1, 0, 0, 1), AuroraConfigs.Get("Duna").colorLow);

            // Save keeps the BODY node of the body without a preset as it was, after the known bodies.
            AuroraConfigs.Save();
            string saved = File.ReadAllText(path);
            // The Eeloo node must come back verbatim, including its nested RING node and its
            // dev-only stepLength.
            int eeloo = saved.IndexOf("\t\tname = Eeloo\n\t\tbrightness = 4\n\t\tstepLength = 0.03\n\t\tRING\n\t\t{\n\t\t\tsize = 2\n\t\t}\n");
            Assert.True(eeloo > saved.IndexOf("name = Mun"), saved);
            // Before the Eeloo node no stepLength is written, and diagnostics is written nowhere.
            Assert.DoesNotContain("stepLength", saved.Substring(0, eeloo));
            Assert.DoesNotContain("diagnostics", saved);
            string report;
            // Reloading the saved file must keep the Eeloo node and Duna's own brightness.
            AuroraConfigs.Load(out report);
            Assert.Contains("(1 BODY node(s) for bodies without a preset, kept)", report);
            Assert.Equal(3f, AuroraConfigs.Get("Duna").brightness);
        }

        [Fact]
        public void LegacyNodeIsReadAndAnUnreadableFileLeavesPresetsOnly()
        {
            string dir = Game.NewFolder();
            string path = Game.ModPath(dir, "PluginData/settings.cfg");
            // AURORAGLOW_SETTINGS is an older root node name and is still read, giving two loaded
            // values.
            Game.Write(dir, SettingsCfg, "AURORAGLOW_SETTINGS\n{\n\tbrightness = 7\n\tmainMenu = false\n}\n");
            Game.AfterMenu(dir);
            Assert.Contains("[LOG] [RVA] Settings: loaded 2 value(s) from " + path + "; bodies: Kerbin", Game.Log());
            Assert.Equal(7f, AuroraConfigs.Global.brightness);
            Assert.False(AuroraConfigs.Global.mainMenu);

            string text = File.ReadAllText(path);
            // An exclusive FileShare.None handle makes the file unreadable while the next start
            // loads.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                Game.AfterMenu(dir);
            Assert.Contains("[LOG] [RVA] Settings: settings file unreadable: " + path + ", presets only; bodies: Kerbin", Game.Log());
            // With the file unreadable, the globals fall back to preset values, and the file is
            // left unchanged rather than overwritten.
            Assert.Equal(14.9848f, AuroraConfigs.Global.brightness);
            Assert.True(AuroraConfigs.Global.mainMenu);
            Assert.Equal(text, File.ReadAllText(path));
        }

        [Fact]
        public void SyncSaveLoadRoundTripsAndAWrittenPresetIsTheResetPoint()
        {
            string dir = WithPresets(null);
            Game.AfterMenu(dir);
            string path = AuroraSettings.FilePath;
            AuroraSettings kerbin = AuroraConfigs.Get("Kerbin"), duna = AuroraConfigs.Get("Duna");
            kerbin.brightness = 12.345678f;
            kerbin.colorLow = new Color(0.12345f, 0.5f, 0.98765f, 1f);
            duna.latCenter = 0.123456f;
            duna.mainMenu = false;
            duna.toggleKey = "F9";
            duna.stepLength = 0.009f;
            // SyncGlobals copies only global keys such as mainMenu and toggleKey from Duna to
            // every body, while per-body values like latCenter stay as they were.
            AuroraConfigs.SyncGlobals(duna);
            Assert.False(AuroraConfigs.Global.mainMenu);
            Assert.Equal("F9", AuroraConfigs.Get("Mun").toggleKey);
            Assert.Equal(12.345678f, kerbin.brightness);
            Assert.Equal(0.65f, AuroraConfigs.Get("Mun").latCenter);

            AuroraConfigs.Save();
            string saved = File.ReadAllText(path);
            Game.AfterMenu(dir);
            kerbin = AuroraConfigs.Get("Kerbin");
            duna = AuroraConfigs.Get("Duna");
            // Saved floats are rounded to four decimals (12.345678 becomes 12.3457, 0.123456
            // becomes 0.1235), and colour channels to three.
            Assert.Equal(12.3457f, kerbin.brightness);
            Assert.Equal(new Color(0.123f, 0.5f, 0.988f, 1f), kerbin.colorLow);
            Assert.Equal(0.1235f, duna.latCenter);
            // stepLength is never saved, so Duna's 0.009 is gone after restart and reads 0.0042.
            Assert.Equal(0.0042f, duna.stepLength);
            Assert.False(AuroraConfigs.Get("Mun").mainMenu);
            Assert.Equal("F9", AuroraConfigs.Get("Mun").toggleKey);
            AuroraConfigs.Save();
            // A second save right after loading writes the same text, so save and load are stable.
            Assert.Equal(saved, File.ReadAllText(path));

            // The window writes Duna's preset; the preset becomes what Reset returns to, now and
            // after the next start.
            duna.brightness = 17.5f;
            string preset = AuroraConfigs.WritePresetFile("Duna");
            // The preset is written to Config/Duna.cfg inside the mod folder.
            Assert.Equal(Game.ModPath(dir, "Config/Duna.cfg"), preset);
            duna.brightness = 1f;
            AuroraConfigs.ResetToPreset("Duna");
            Assert.Equal(17.5f, duna.brightness);
            string text = File.ReadAllText(preset);
            Assert.Contains("RVA_AURORA\n{\n\tbody = Duna\n\tenabled = true\n", text);
            Assert.Contains("\tbrightness = 17.5\n", text);
            // The preset file leaves out dev-only stepLength and the global toggleKey.
            Assert.DoesNotContain("stepLength", text);
            Assert.DoesNotContain("toggleKey", text);
            Game.AfterMenu(dir);
            Assert.Equal(17.5f, AuroraConfigs.Preset("Duna").brightness);
            // After restart the preset carries 17.5 and the latCenter of 0.1235 that was reloaded
            // earlier.
            Assert.Equal(0.1235f, AuroraConfigs.Preset("Duna").latCenter);
        }
    }
}
