using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Burst2Flame.Observable;
using ModNet;
using UnityEngine;
using UnityHost;
using Xunit;

// The plug-in and the stand-in game are shared by every test, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunAwards.Tests
{
    // The host's part: installs the plug-ins and loads Run Awards once, as BepInEx does.
    internal static class Host
    {
        private static readonly StringBuilder Captured = new StringBuilder();
        internal static readonly Plugin Plugin;

        static Host()
        {
            Console.SetOut(new Tee(Console.Out));
            foreach (string guid in new[] { "com.stolenrealm.modapi", "com.belretec.modnet", "com.belretec.modsmenu" })
                Chainloader.PluginInfos[guid] = new PluginInfo();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        internal static string Log => Captured.ToString();

        // What was logged since a mark taken from Log.Length.
        internal static string LogSince(int mark) => Log.Substring(mark);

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
            ModNetApi.IsMultiplayer = multiplayer;
            QuestManager.ActivateQuest();
            return root;
        }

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
