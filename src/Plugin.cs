using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using StolenRealmModAPI;
using UnityEngine;

namespace RunAwards
{
    /// <summary>
    /// Watches the adventure and, when it ends, puts on a little awards show
    /// for the party: Hero of the Adventure, slayer of the boss, biggest hit, sturdiest
    /// survivor, and a bunch more if you ask for them.
    ///
    /// Numbers are counted from what happens and also read off the game's own quest
    /// stats where the game keeps them. In multiplayer a client only knows some of the
    /// numbers itself; the rest come from the host when ModNet is installed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.stolenrealm.modapi", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.belretec.modsmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.belretec.modnet", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : StolenRealmMod
    {
        public const string PluginGuid = "com.belretec.runawards";
        public const string PluginName = "Run Awards";
        public const string PluginVersion = "0.2.1";

        internal static BepInEx.Logging.ManualLogSource ModLog;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxAwards;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<bool> Roasts;
        internal static ConfigEntry<bool> OddStats;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<KeyboardShortcut> PreviewKey;
        internal static ConfigEntry<bool> LogStats;

        protected override void OnModLoaded()
        {
            // Set first: everything below, and every other class, logs through ModLog.
            ModLog = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Track stats during adventures and play the awards show when one ends.");
            // BepInEx keeps the value within 3 to 15.
            MaxAwards = Config.Bind("Show", "MaxAwards", 8, new ConfigDescription("Most awards shown before the Hero of the Adventure, drawn at random from those that apply.", new AcceptableValueRange<int>(3, 15)));
            // Kept within 0.5 to 3, so the show runs at most twice as slow or three times as fast.
            Speed = Config.Bind("Show", "Speed", 1f, new ConfigDescription("Pace of the show. 2 = twice as fast.", new AcceptableValueRange<float>(0.5f, 3f)));
            Roasts = Config.Bind("Show", "Roasts", true, "Include joke awards: knockouts, damage taken, friendly fire, stolen kills, misses, healing received, least damage, fewest tiles.");
            OddStats = Config.Bind("Show", "OddStats", true, "Include odd-stat awards: potions, gold, items, critical hits, blocked damage, overkill, close calls, smashed barrels, tiles walked, reflected damage.");
            // Multiplied on top of the game's effects volume, within 0 to 1.
            Volume = Config.Bind("Audio", "Volume", 0.7f, new ConfigDescription("Volume of the drumroll and fanfares (on top of the game's sound effects volume).", new AcceptableValueRange<float>(0f, 1f)));
            PreviewKey = Config.Bind("Debug", "PreviewKey", new KeyboardShortcut(KeyCode.A, KeyCode.LeftControl, KeyCode.LeftShift), "Play the show now with the stats so far (made-up numbers if nothing was tracked yet).");
            LogStats = Config.Bind("Debug", "LogStats", false, "Write each run's stat table and the chosen awards to the BepInEx log.");
            // The patches log through ModLog and read the settings, so they go in after both are set.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);

            var go = new GameObject("RunAwards");
            // One object for the whole session; it survives scene loads, so tracking isn't lost
            // between levels.
            Object.DontDestroyOnLoad(go);
            // Hidden from the hierarchy and never saved with a scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            go.AddComponent<ShowAudio>();
            go.AddComponent<AwardShow>();

            // Both are soft dependencies: AwardSync and MenuCard reach those plugins' code only
            // when the plugin is loaded, so the mod still runs without them.
            if (Chainloader.PluginInfos.ContainsKey("com.belretec.modnet")) AwardSync.Init();
            if (Chainloader.PluginInfos.ContainsKey("com.belretec.modsmenu")) MenuCard.Register();

            Logger.LogInfo(PluginName + " v" + PluginVersion + " loaded.");
        }
    }
}
