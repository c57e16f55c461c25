/*
 * Each test prepares a game folder, runs it through Game.AfterMenu, and then checks what
 * RVABootstrap reports about the shader bundle: the static ShaderLoaded and ShaderBuildMatches
 * flags, the loaded shader names, log lines and any PopupDialog. Tests that damage the bundle
 * first take their own folder from Game.NewFolder, so the default folder is never changed. The
 * last test calls AfterMenu twice on one folder to see two different failures in turn.
 */
using System.IO;
using RVA;
using Xunit;

namespace RVA.Tests
{
    public class BootstrapTests
    {
        [Fact]
        public void FreshGameWritesTheDefaultSettingsAndLoadsBothShaders()
        {
            // With no folder given, AfterMenu returns a World whose GameDir holds the settings.cfg
            // and KSP.log read below.
            var w = Game.AfterMenu();
            string settings = File.ReadAllText(Game.ModPath(w.GameDir, "PluginData/settings.cfg"));
            Assert.Contains("RVA_SETTINGS", settings);
            Assert.Contains("mainMenu = true", settings);
            Assert.True(RVABootstrap.ShaderLoaded);
            Assert.True(RVABootstrap.ShaderBuildMatches);
            Assert.Equal("RVA/Aurora", RVABootstrap.AuroraShader.name);
            Assert.Equal("RVA/AuroraBlit", RVABootstrap.BlitShader.name);
            Assert.Contains("Shader build 1132 matches the plugin", Game.Log());
            // The match line must reach both the in-memory log and the KSP.log file in the game
            // folder.
            Assert.Contains("Shader build 1132 matches the plugin", File.ReadAllText(Path.Combine(w.GameDir, "KSP.log")));
        }

        [Fact]
        public void MissingBundleIsReportedByLogAndDialog()
        {
            string dir = Game.NewFolder();
            string bundle = Game.ModPath(dir, "Bundles/rva_shaders");
            File.Delete(bundle);
            // Shown is cleared first, so the dialog found below can only come from this run.
            PopupDialog.Shown.Clear();
            Game.AfterMenu(dir);
            Assert.Contains("[ERR] [RVA] Bundle not found at " + bundle + ", plugin disabled", Game.Log());
            // The dialog gives the path relative to the game folder, while the log line above
            // gives the full path.
            Assert.Contains(PopupDialog.Shown, d => d.Contains("Missing: GameData/RealisticVolumetricAurorae/Bundles/rva_shaders"));
            Assert.False(RVABootstrap.ShaderLoaded);
        }

        [Fact]
        public void BundleOneFolderDownIsFoundThere()
        {
            string dir = Game.NewFolder();
            string down = Game.ModPath(dir, "Bundles/extra/rva_shaders");
            Directory.CreateDirectory(Path.GetDirectoryName(down));
            File.Move(Game.ModPath(dir, "Bundles/rva_shaders"), down);
            Game.AfterMenu(dir);
            // A bundle one folder below Bundles is still found; the loader logs the path it used
            // and loads from it.
            Assert.Contains("Bundle not at its expected path, using " + down, Game.Log());
            Assert.True(RVABootstrap.ShaderLoaded);
        }

        [Fact]
        public void ShaderBuildMismatchWarnsButLoads()
        {
            string dir = Game.NewFolder();
            Game.Write(dir, "GameData/RealisticVolumetricAurorae/Bundles/rva_shaders",
                "assets/rva/aurora.shader RVA/Aurora _RVAShaderBuild=1131\nassets/rva/aurorablit.shader RVA/AuroraBlit\n");
            Game.AfterMenu(dir);
            Assert.Contains("SHADER / PLUGIN MISMATCH: bundle is shader build 1131, this DLL expects 1132", Game.Log());
            Assert.True(RVABootstrap.ShaderLoaded);
            Assert.False(RVABootstrap.ShaderBuildMatches);
        }

        [Fact]
        public void UnreadableBundleOrOneWithoutTheAuroraShaderDisablesThePlugin()
        {
            string dir = Game.NewFolder();
            // These few bytes do not load as a bundle, which exercises the case where the file
            // exists but fails to load.
            File.WriteAllBytes(Game.ModPath(dir, "Bundles/rva_shaders"), new byte[] { 0x55, 0x6e, 0, 1, 2 });
            Game.AfterMenu(dir);
            Assert.Contains("Bundle file present but failed to load", Game.Log());
            Assert.False(RVABootstrap.ShaderLoaded);

            Game.Write(dir, "GameData/RealisticVolumetricAurorae/Bundles/rva_shaders", "assets/rva/aurorablit.shader RVA/AuroraBlit\n");
            Game.AfterMenu(dir);
            Assert.Contains("Bundle has no 'RVA/Aurora' shader, plugin disabled", Game.Log());
            Assert.False(RVABootstrap.ShaderLoaded);
        }
    }
}
