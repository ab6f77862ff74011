using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Burst2Flame;
using Burst2Flame.Observable;
using HarmonyLib;
using ModNet;
using ModsMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityHost;
using Xunit;

// The plug-in and the stand-in game are shared by every test, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunAwards.Tests
{
    // The host's part: the game, its plug-ins and Run Awards loaded once, as BepInEx does.
    internal static class Host
    {
        private static readonly StringBuilder Captured = new StringBuilder();
        internal static readonly Plugin Plugin;
        internal static readonly ActionInfo Potion = new ActionInfo { name = "Potion" };
        internal static readonly AudioMixerGroup Sfx = new AudioMixerGroup { name = "SFX" };
        // Whether Run Awards reached ModNet or Mods Menu when it loaded without them installed.
        internal static readonly bool JoinedWithoutThem;

        static Host()
        {
            Console.SetOut(new Tee(Console.Out));
            Burst2Flame.Game.Instance = new Burst2Flame.Game();
            Burst2Flame.Game.Instance.Items.Add(new Item { IsConsumable = true, ConsumableAction = Potion });
            SoundManager.instance = new SoundManager(Sfx);

            // First the game starts with only the mod API installed, then again with ModNet and Mods Menu.
            Chainloader.PluginInfos["com.stolenrealm.modapi"] = new PluginInfo();
            var bare = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            ModNetApi.IsMultiplayer = true;
            JoinedWithoutThem = ModsMenuApi.Open(Plugin.PluginGuid) != null || ModNetApi.Send("runawards", "x|1|x", null);
            ModNetApi.IsMultiplayer = false;
            UnityEngine.Object.Destroy(bare.gameObject);
            UnityEngine.Object.Destroy(RunAwardsObject);
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            PlayerLoop.Step();

            Chainloader.PluginInfos["com.belretec.modnet"] = new PluginInfo();
            Chainloader.PluginInfos["com.belretec.modsmenu"] = new PluginInfo();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // Loads the plug-in before any test runs, whichever comes first.
        [ModuleInitializer]
        internal static void Load() { }

        internal static string Log => Captured.ToString();

        // What was logged since a mark taken from Log.Length.
        internal static string LogSince(int mark) => Log.Substring(mark);

        internal static GameObject RunAwardsObject => Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "RunAwards");

        internal static Character Hero(string name) => new Character { CharacterName = name, Guid = "guid-" + name };

        internal static Character Enemy(string name, float health = 100f, EnemyType type = EnemyType.Normal, int team = 1)
        {
            return new Character { CharacterName = name, TeamIndex = team, Health = health, MaxHealth = health, EnemyType = type, IsAI = true };
        }

        // Lays out the game with this party and starts an adventure, as the game does; a show still
        // running is stopped and the last ending is left far enough behind for the next to play.
        internal static Root Start(bool server, bool multiplayer, params Character[] party)
        {
            AdventureRewards.CloseAdventureRewards();
            PlayerLoop.Step(11f);
            var root = new Root();
            root.PartyCharacters.AddRange(party);
            NetworkingManager.Instance = new NetworkingManager
            {
                IsServer = server,
                IsPlayingAsSinglePlayer = !multiplayer,
                NetworkManager = new Observer<Root> { Root = root },
            };
            MessageWindowManager.instance = null;
            ModNetApi.IsMultiplayer = multiplayer;
            QuestManager.ActivateQuest();
            return root;
        }

        // A hero's tracked number, 0 when nothing was counted for the hero.
        internal static float Stat(Character c, Stat s) => RunStats.Heroes.TryGetValue(c.Guid, out HeroStats h) ? h[s] : 0f;

        internal static bool Playing => AwardShow.Instance.Playing;

        // The overlay's text of that name ("Header", "AwardTitle", "Value", ...).
        internal static string Text(string name) => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().First(t => t.name == name).text;

        internal static string[] SlotNames => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
            .Where(t => t.name == "Name" && t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();

        // Clicks the overlay's object of that name, as the event system does.
        internal static void Click(string name)
        {
            Resources.FindObjectsOfTypeAll<GameObject>().Last(g => g.name == name)
                .GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData());
        }

        internal static void PressPreviewKey() => PlayerLoop.Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.A);

        // Keeps what is written to the console, and still writes it.
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _out;

            internal Tee(TextWriter output)
            {
                _out = output;
            }

            public override Encoding Encoding => _out.Encoding;

            public override void Write(char value)
            {
                lock (Captured) Captured.Append(value);
                _out.Write(value);
            }
        }
    }
}
