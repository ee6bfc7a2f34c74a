/*
 * Starts the mod when BepInEx loads it: Awake keeps the plug-in and its logger in static fields,
 * binds the configuration of CosmeticTuning, EyeHeight and HideVisor, loads the asset bundle lying
 * beside the DLL, registers MRRICK and MRMORTY for the Rick and Morty suits and applies every
 * Harmony patch in this assembly. A bundle that fails to load is only logged as an error, and
 * startup goes on.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace RickMortyMod
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "RickMortyMod";
        public const string NAME = "RickMortyMod";
        public const string VERSION = "1.0.0";

        public static Plugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Instance = this;
            // Log is set before PopulateAssets runs, because PopulateAssets writes to it when the
            // bundle is missing.
            Log = Logger;
            CosmeticTuning.Bind(Config);
            EyeHeight.Bind(Config);
            HideVisor.Bind(Config);
            Assets.PopulateAssets();
            ModelReplacementAPI.RegisterSuitModelReplacement("Rick", typeof(MRRICK));
            ModelReplacementAPI.RegisterSuitModelReplacement("Morty", typeof(MRMORTY));
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo($"{NAME} {VERSION} loaded");
        }
    }

    internal static class Assets
    {
        // The bundle file beside the plug-in's DLL.
        internal const string BundleName = "rickmorty";
        public static AssetBundle MainAssetBundle;

        internal static void PopulateAssets()
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BundleName);
            MainAssetBundle = AssetBundle.LoadFromFile(path);
            if (MainAssetBundle == null)
                Plugin.Log.LogError($"Asset bundle not found or not loaded: {path}");
        }
    }
}
