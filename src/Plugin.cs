/*
 * Plugin entry point: binds the settings, applies every Harmony patch in the assembly and creates
 * a hidden object that survives scene loads and hosts PerfRunner.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GK2Perf
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.gk2perf.performance";
        public const string Name = "GK2 Performance";
        public const string Version = "0.1.4";

        internal static ManualLogSource Log;

        void Awake()
        {
            // Set first, because everything after it logs through Plugin.Log.
            Log = Logger;

            PerfSettings.Bind(Config);

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            var go = new GameObject("GK2Perf");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<PerfRunner>();

            Log.LogInfo(Name + " " + Version + " loaded. " + PerfSettings.Describe());
        }
    }
}
