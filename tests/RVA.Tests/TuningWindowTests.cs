/*
 * Runs the in-flight tuning window through its text recording: it is opened with modifier plus
 * toggle key, then sliders and buttons are used and the effects are checked on the material,
 * settings.cfg, the clipboard, the storm scheduler and the camera input lock. World.Window returns
 * the window's drawn rows as text, with an empty string when it is closed. Each action is followed
 * by Frames, because edits reach the material and the window only on a later frame.
 */
using System.IO;
using RVA;
using RVA.Host;
using UnityEngine;
using Xunit;

namespace RVA.Tests
{
    public class TuningWindowTests
    {
        const string Title = "window: Realistic Volumetric Aurorae v1.2.2, live tuning";
        const string LockId = "RealisticVolumetricAuroraeTuning";

        // In flight over Kerbin with the tuning window open (modifier + F8).
        static World Open(string dir = null)
        {
            World w = Game.AfterMenu(dir);
            w.Flight(60);
            w.Keys("LeftAlt+F8");
            w.Frames(1);
            Assert.StartsWith(Title, w.Window());
            return w;
        }

        static string Settings(World w) { return Game.ModPath(w.GameDir, "PluginData/settings.cfg"); }

        /// <summary>
        /// Reads brightness from the live flight material, so the tests see what is actually
        /// rendered.
        /// </summary>
        static float Brightness() { return Game.Get<Material>(Game.Find<RVAFlightSetup>(), "material").GetFloat("_Brightness"); }

        [Fact]
        public void TheModifierWithTheConfiguredKeyOpensTheReleaseWindow()
        {
            World w = Game.AfterMenu();
            w.Flight(60);
            w.Keys("F8");
            w.Frames(2);
            // F8 without a modifier leaves the window closed.
            Assert.Equal("", w.Window());
            w.Keys("LeftAlt+F8");
            w.Frames(1);
            string text = w.Window();
            Assert.StartsWith(Title + "\nlabel: Body: | toggle [x] Kerbin (here)\nlabel: FPS ", text);
            Assert.Contains("   |   shader build 1132\nlabel: storm 0.00 (quiet, next storm in ", text);
            // The slider shows the exact value and range 0..40, while the label next to it rounds
            // to one decimal.
            Assert.Contains("\nlabel: Brightness | slider 14.9848 (0..40) | label: 15.0 | button: def\n", text);
            Assert.Contains("\ntoggle [x] Eclipses | button: def\n", text);
            Assert.Contains("\nlabel:    lights | toggle [ ] 1: mean direction | toggle [ ] 2: east / west | toggle [x] 4: quarters | button: def\n", text);
            Assert.EndsWith("\nbutton: Save to settings.cfg (all bodies) | button: Copy + log Kerbin's values | button: Reload file"
                + " | button: Kerbin: preset values | button: Close", text);
            // The release build leaves out the dev-only rows.
            Assert.DoesNotContain("Storm height gain", text);
            Assert.DoesNotContain("Max steps per ray", text);

            // The toggle key from settings.cfg: F8 no longer opens it, F9 does.
            string dir = Game.NewFolder();
            // The key is written in lower case and still works, and the log repeats it as written
            // ("Alt+f9").
            Game.Write(dir, "GameData/RealisticVolumetricAurorae/PluginData/settings.cfg", "RVA_SETTINGS\n{\n\ttoggleKey = f9\n}\n");
            w = Game.AfterMenu(dir);
            w.Flight(60);
            w.Keys("LeftAlt+F8");
            w.Frames(2);
            Assert.Equal("", w.Window());
            w.Keys("LeftAlt+F9");
            w.Frames(1);
            Assert.StartsWith(Title, w.Window());
            Assert.Contains("Flight setup done, Alt+f9 opens the tuning window", Game.Log());
        }

        [Fact]
        public void EditsApplyLiveAndSaveCopyAndPresetValuesWork()
        {
            World w = Open();
            w.Slide("Brightness", 20f);
            w.Click("Save to settings.cfg");
            w.Frames(1);
            // Line endings are normalised before matching, since the saved file may use CRLF.
            Assert.Contains("\tbrightness = 20\n", File.ReadAllText(Settings(w)).Replace("\r\n", "\n"));
            Assert.Contains("label: Brightness | slider 20 (0..40) | label: 20.0 | button: def", w.Window());
            w.Frames(1);
            // The material shows the new brightness only one frame after the click.
            Assert.Equal(20f, Brightness());

            w.Click("Copy + log");
            w.Frames(1);
            Assert.Contains("[LOG] [RVA] Current settings for Kerbin:\n// Kerbin per-body values\nBODY\n", Game.Log());
            Assert.Contains("    brightness = 20", GUIUtility.systemCopyBuffer);
            Assert.StartsWith("// Kerbin per-body values", GUIUtility.systemCopyBuffer);

            w.Click("Kerbin: preset values");
            w.Frames(2);
            Assert.Equal(14.9848f, Brightness());
            // Preset values resets the live material without touching settings.cfg, which still
            // holds 20.
            Assert.Contains("label: Kerbin back to its preset (not saved)", w.Window());
            Assert.Contains("\tbrightness = 20\n", File.ReadAllText(Settings(w)).Replace("\r\n", "\n"));
        }

        [Fact]
        public void ReloadFileAppliesTheFileEditedMeanwhileAndItsToggleKey()
        {
            World w = Open();
            string file = File.ReadAllText(Settings(w));
            // The file is edited on disk while the window is open; nothing changes until Reload
            // file is clicked.
            File.WriteAllText(Settings(w), file.Replace("brightness = 14.9848", "brightness = 7.5").Replace("toggleKey = F8", "toggleKey = F9"));
            Assert.Equal(14.9848f, Brightness());
            w.Click("Reload file");
            w.Frames(2);
            Assert.Equal(7.5f, Brightness());
            Assert.Contains("label: Brightness | slider 7.5 (0..40) | label: 7.5 | button: def", w.Window());
            Assert.Contains("label: loaded ", w.Window());
            // The reloaded toggle key closes the window.
            w.Keys("LeftAlt+F8");
            w.Frames(2);
            Assert.StartsWith(Title, w.Window());
            w.Keys("LeftAlt+F9");
            w.Frames(1);
            Assert.Equal("", w.Window());
        }

        [Fact]
        public void StormNowStartsAStormAndTheCameraLockFollowsTheMouseUntilClose()
        {
            World w = Open();
            AuroraStormScheduler storm = Game.Find<RVAFlightSetup>().Storm;
            Assert.Contains("label: storm 0.00 (quiet", w.Window());
            w.Click("Storm now");
            w.Frames(3);
            Assert.Contains("label: storm 0.0", w.Window());
            Assert.Contains("(storm rising to ", w.Window());
            Assert.StartsWith("storm rising", storm.Status);

            // Mouse positions count from the bottom left; the window sits near the top left.
            Assert.False(InputLockManager.Locks.ContainsKey(LockId));
            // Mouse y counts up from the bottom of a 1080-pixel-high screen, so 1080 - 120 is near
            // the top, over the window.
            Input.mousePosition = new Vector3(200f, 1080f - 120f, 0f);
            w.Frames(1);
            // While the pointer is over the window, a camera-control lock is held under LockId,
            // and it is released once the pointer leaves.
            Assert.Equal(ControlTypes.CAMERACONTROLS, InputLockManager.Locks[LockId]);
            Input.mousePosition = new Vector3(1500f, 540f, 0f);
            w.Frames(1);
            Assert.False(InputLockManager.Locks.ContainsKey(LockId));
            // Low in the window, over its scroll area.
            Input.mousePosition = new Vector3(300f, 1080f - 900f, 0f);
            w.Frames(1);
            Assert.True(InputLockManager.Locks.ContainsKey(LockId));

            w.Click("Close");
            w.Frames(2);
            Assert.Equal("", w.Window());
            Assert.False(InputLockManager.Locks.ContainsKey(LockId));
            // Closing releases the lock, and every recorded GUI call must have been matched.
            Assert.Empty(GUIRecording.Unmatched);
        }
    }
}
