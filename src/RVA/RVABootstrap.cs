using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace RVA
{
    /// <summary>
    /// Loads the settings and the aurora shaders from our asset bundle at the main menu, and
    /// keeps them for the rest of the plugin.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class RVABootstrap : MonoBehaviour
    {
        /// <summary>Shader build this DLL was compiled to expect</summary>
        public const int ShaderBuild = 1132;

        public static Shader AuroraShader { get; private set; }

        /// <summary>Up-sampling and tonemapping blit (null when the bundle lacks it)</summary>
        public static Shader BlitShader { get; private set; }

        /// <summary>_RVAShaderBuild read off the loaded bundle material (0 if absent)</summary>
        public static int ShaderBuildFound { get; private set; }

        /// <summary>True when the bundle was built from the same shader source as this DLL</summary>
        public static bool ShaderBuildMatches
        {
            get { return ShaderBuildFound == ShaderBuild; }
        }

        public static bool ShaderLoaded { get; private set; }

        /// <summary>The global aurora settings.</summary>
        public static AuroraSettings Settings { get { return AuroraConfigs.Global; } }

        public const string Version = "1.2.2";
        private const string LogPrefix = "[RVA]";

        /// <summary>Install folder, relative to the game root</summary>
        private const string ModRelativePath = "GameData/RealisticVolumetricAurorae";
        private const string BundleFileName = "rva_shaders";
        private const string BundleRelativePath = "GameData/RealisticVolumetricAurorae/Bundles/" + BundleFileName;

        void Awake()
        {
            Log("Realistic Volumetric Aurorae (RVA) v" + Version
                + (AuroraSettings.DevBuild ? " (dev build: every setting exposed)" : " (release build)")
                + ": bootstrap awake, loading settings and asset bundle");
            // The add-on runs once at the main menu. Keeping the object alive lets the bundle
            // coroutine and later scenes keep going after scene loads.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);

            // Settings first; the defaults are written when no settings file exists yet
            bool existed = File.Exists(AuroraSettings.FilePath);
            string result;
            AuroraConfigs.Load(out result);
            Log("Settings: " + result);
            Log("Bodies:\n" + AuroraConfigs.Describe());
            if (!existed)
            {
                try
                {
                    AuroraConfigs.Save();
                    Log("Settings: wrote the default settings file to " + AuroraSettings.FilePath);
                }
                catch (Exception ex)
                {
                    // A read-only install must not take the plugin down, the built-in defaults still apply
                    LogWarn("Settings: could not write " + AuroraSettings.FilePath + " (" + ex.GetType().Name + ": "
                        + ex.Message + "), running on built-in defaults");
                }
            }

            // The bundle loads asynchronously so the main menu is not blocked.
            StartCoroutine(LoadShaderBundle());
        }

        IEnumerator LoadShaderBundle()
        {
            string bundlePath = Path.Combine(KSPUtil.ApplicationRootPath, BundleRelativePath);
            Log("Bundle path: " + bundlePath);

            if (!File.Exists(bundlePath))
            {
                // Fall back to anywhere under the mod folder, so a bundle moved one level down still works
                string found = FindBundleFallback();
                if (found == null)
                {
                    LogError("Bundle not found at " + bundlePath + ", plugin disabled");
                    yield return null;
                    ShowMissingBundleDialog(bundlePath);
                    yield break;
                }
                LogWarn("Bundle not at its expected path, using " + found + " (it should sit directly in Bundles/)");
                bundlePath = found;
            }

            var bundleRequest = AssetBundle.LoadFromFileAsync(bundlePath);
            yield return bundleRequest;
            AssetBundle bundle = bundleRequest.assetBundle;
            // On failure ShaderLoaded stays false and no shader is set.
            if (bundle == null)
            {
                LogError("Bundle file present but failed to load (wrong Unity version?)");
                yield break;
            }

            Log("Bundle loaded. Assets:");
            foreach (var name in bundle.GetAllAssetNames()) Log("  - " + name);

            // Only .shader entries are loaded, and they are matched below by shader name, not
            // asset path.
            foreach (var assetName in bundle.GetAllAssetNames())
            {
                if (!assetName.EndsWith(".shader")) continue;
                var req = bundle.LoadAssetAsync<Shader>(assetName);
                yield return req;
                var shader = req.asset as Shader;
                if (shader != null)
                {
                    Log(string.Format("Loaded '{0}' from {1} (supported={2})", shader.name, assetName, shader.isSupported));
                    if (shader.name == "RVA/Aurora") AuroraShader = shader;
                    else if (shader.name == "RVA/AuroraBlit") BlitShader = shader;
                }
            }

            if (AuroraShader == null)
            {
                LogError("Bundle has no 'RVA/Aurora' shader, plugin disabled (old bundle? rebuild it)");
                // Unload(false) releases the bundle without destroying assets already loaded from
                // it.
                bundle.Unload(false);
                yield break;
            }
            if (BlitShader == null)
            {
                LogWarn("No 'RVA/AuroraBlit' shader in the bundle, rendering at full res without tonemapping. Rebuild the bundle with AuroraBlit.shader and its .meta in the project.");
            }

            // Verify the bundle carries the shader this DLL expects. A mismatch means the DLL and
            // the bundle came from different builds.
            ShaderBuildFound = ReadShaderBuild(AuroraShader);
            if (ShaderBuildMatches)
                Log(string.Format("Shader build {0} matches the plugin", ShaderBuildFound));
            else
                LogWarn(string.Format("SHADER / PLUGIN MISMATCH: bundle is shader build {0}, this DLL expects {1}. Rebuild the bundle and the DLL from the same kit.", ShaderBuildFound, ShaderBuild));

            // Set only once the aurora shader is present. A build mismatch only warns and does not
            // block loading.
            ShaderLoaded = true;
            Log("Shaders ready");
            // Keep the bundle loaded so the shader asset stays referenced
        }

        /// <summary>
        /// Recursively looks under GameData/RealisticVolumetricAurorae for the bundle, for the case where
        /// it has been dropped one level too deep. Returns null when nothing is found.
        /// </summary>
        private static string FindBundleFallback()
        {
            try
            {
                string modDir = Path.Combine(KSPUtil.ApplicationRootPath, ModRelativePath);
                if (!Directory.Exists(modDir)) return null;
                // The first non-empty file with this exact name anywhere below the mod folder
                // wins; an empty file is skipped.
                foreach (string file in Directory.GetFiles(modDir, BundleFileName, SearchOption.AllDirectories))
                {
                    if (string.Equals(Path.GetFileName(file), BundleFileName, StringComparison.OrdinalIgnoreCase)
                        && new FileInfo(file).Length > 0)
                        return file;
                }
            }
            catch (Exception ex)
            {
                LogWarn("Bundle search failed (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
            return null;
        }

        /// <summary>Tells the player, with an in-game dialog, that the bundle is missing</summary>
        private static void ShowMissingBundleDialog(string expectedPath)
        {
            try
            {
                string text = "Realistic Volumetric Aurorae could not find its shader file and has disabled itself."
                    + "\n\nMissing: " + ModRelativePath + "/Bundles/" + BundleFileName
                    + "\n\nRe-extract the download and copy the whole RealisticVolumetricAurorae folder into GameData. The file "
                    + BundleFileName + " (no extension) must sit directly inside the Bundles folder.";
                PopupDialog.SpawnPopupDialog(
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), "RVA_MissingBundle",
                    "Realistic Volumetric Aurorae", text, "OK", true, HighLogic.UISkin, true, "");
            }
            catch (Exception ex)
            {
                // The dialog is best-effort only
                LogWarn("Could not show the missing-bundle dialog (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        /// <summary>Reads _RVAShaderBuild off a material built from the shader; 0 when the bundle predates it, -1 on failure.</summary>
        private static int ReadShaderBuild(Shader sh)
        {
            if (sh == null) return -1;
            try
            {
                // A temporary material is the way to read the shader's default property value, and
                // it is destroyed right after.
                var m = new Material(sh);
                // The build number is stored as a float property, so it is rounded back to an
                // integer.
                int v = m.HasProperty("_RVAShaderBuild") ? Mathf.RoundToInt(m.GetFloat("_RVAShaderBuild")) : 0;
                UnityEngine.Object.Destroy(m);
                return v;
            }
            catch { return -1; }
        }

        private static void Log(string m) { Debug.Log(LogPrefix + " " + m); }
        private static void LogWarn(string m) { Debug.LogWarning(LogPrefix + " " + m); }
        private static void LogError(string m) { Debug.LogError(LogPrefix + " " + m); }
    }
}
