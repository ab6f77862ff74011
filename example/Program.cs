using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Burst2Flame;
using Burst2Flame.Observable;
using ModsMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityHost;

namespace RunAwards.Example
{
    // The host's part, and no more: installs the plug-ins and loads Run Awards as BepInEx would, lays out
    // a single-player game, plays one adventure through the game's own methods, opens the Mods Menu
    // panel, and runs frames through the awards show, printing what the overlay shows and plays.
    internal static class Program
    {
        private static void Main()
        {
            // These entries must exist before the component is added, because AddComponent sends
            // Awake at once and anything that checks installed plug-ins while loading runs then.
            foreach (string guid in new[] { "com.stolenrealm.modapi", "com.belretec.modnet", "com.belretec.modsmenu" })
                Chainloader.PluginInfos[guid] = new PluginInfo();
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Bind with a section and key already bound returns that same entry, so this sets the
            // plug-in's own LogStats setting if it bound one while loading; otherwise it creates a
            // fresh entry with default false.
            plugin.Config.Bind("Debug", "LogStats", false, "").Value = true;

            // A single-player host with three heroes, a summon, enemies, a boss and a barrel.
            Character aldric = Hero("Aldric", 0), brynn = Hero("Brynn", 1), cora = Hero("Cora", 2);
            // The wolf sets SummonMaster, so ApplyAction reports its damage as Cora's
            // SummonDamageDealt rather than as DamageDealt of its own.
            var wolf = new Character { CharacterName = "Wolf", IsSummon = true, SummonMaster = cora };
            Character goblin = Enemy("Goblin", 1, 60f), bandit = Enemy("Bandit", 1, 80f), barrel = Enemy("Barrel", 2, 10f);
            Character boss = Enemy("Bone King", 1, 200f);
            boss.EnemyType = EnemyType.Boss;
            var root = new Root();
            root.PartyCharacters.AddRange(new[] { aldric, brynn, cora, wolf });
            // The party is reached through this observer's Root; the flags describe a
            // single-player game in which this process is the server.
            NetworkingManager.Instance = new NetworkingManager { IsServer = true, IsPlayingAsSinglePlayer = true, NetworkManager = new Observer<Root> { Root = root } };
            var potion = new ActionInfo { name = "Healing Potion" };
            Burst2Flame.Game.Instance = new Burst2Flame.Game();
            // The consumable's action is the potion instance itself, the same reference later
            // passed to PerformAction.
            Burst2Flame.Game.Instance.Items.Add(new Item { IsConsumable = true, ConsumableAction = potion });
            SoundManager.instance = new SoundManager(new AudioMixerGroup { name = "SFX" });

            QuestManager.ActivateQuest();

            // The adventure, as the game calls it.
            Walk(aldric, 3, 0);
            Walk(brynn, 2, 1);
            // The goblin's 60 health drops to 20 here; Brynn's 35 then clamps it to 0 and
            // ProcessDeath marks it dead, while DamageDealt is still reported as the full 35.
            Character.ApplyAction(aldric, goblin, null, 40f);
            aldric.ProcessSkillTriggers(TriggerType.OnCriticalSkillUsedDelayed);
            Character.ApplyAction(brynn, goblin, null, 35f);
            // The barrel, on team 2, has 10 health, so 15 damage kills it at once.
            Character.ApplyAction(aldric, barrel, null, 15f);
            // hit is false, so no damage is dealt; only a "Miss" message is shown over the bandit.
            Character.ApplyActionMeasured(cora, bandit, null, 30f, false);
            // The bandit's 80 health drops to 35 from the wolf; Cora's 50 then clamps it to 0 and
            // kills it.
            Character.ApplyAction(wolf, bandit, null, 45f);
            Character.ApplyAction(cora, bandit, null, 50f);
            // Brynn falls from 100 to 8 health.
            Character.ApplyAction(bandit, brynn, null, 92f);
            // Reported straight to the stat hook, with no change of health.
            StatManager.ModifyBattleStat(brynn, BattleStat.DamageReflected, 12f);
            brynn.PerformAction(potion, brynn, 0);
            // A negative amount heals: Brynn goes to min(100, 8 + 40) = 48, Cora is credited 40
            // Healing and Brynn 40 HealingReceived.
            Character.ApplyAction(cora, brynn, null, -40f);
            // Cora starts at (0, 2), so this is five moves of six frames each.
            Walk(cora, 5, 2);
            brynn.ProcessSkillTriggers(TriggerType.OnEvadeOrDeflect);
            StatManager.ModifyBattleStat(aldric, BattleStat.DamageBlockedAll, 30f);
            // Cora's 100 health drops to 0 and she is marked dead.
            Character.ApplyAction(boss, cora, null, 100f);
            // The boss's 200 health goes to 50; Brynn's 70 then clamps it to 0.
            Character.ApplyAction(aldric, boss, null, 150f);
            Character.ApplyAction(brynn, boss, null, 70f);
            // Aldric stands at (3, 0); the first step already puts him on row 2, and he goes on
            // from there to x = 6.
            Walk(aldric, 6, 2);

            Console.WriteLine();
            Console.WriteLine("Mods Menu panel:");
            // Open returns null when no section was added under this id, so this line needs the
            // plug-in to have registered its section under its GUID while loading.
            foreach (Row row in ModsMenuApi.Open(Plugin.PluginGuid).Rows)
                Console.WriteLine("  [" + row.Kind + "] " + row.Text);
            Console.WriteLine();

            AdventureRewards.OpenAdventureRewards(true);
            Watch();
        }

        private static Character Hero(string name, int owner)
        {
            // Each hero starts at cell (0, owner), one row per owner, with a Guid such as
            // "hero-aldric".
            var c = new Character { CharacterName = name, Guid = "hero-" + name.ToLowerInvariant(), OwnerID = owner };
            c.Cell = new HexCell(0, owner);
            return c;
        }

        private static Character Enemy(string name, int team, float health)
        {
            return new Character { CharacterName = name, TeamIndex = team, Health = health, MaxHealth = health, IsAI = true };
        }

        // Steps the hero along a row of cells, with frames running in between so Runner sees each.
        private static void Walk(Character c, int toX, int toZ)
        {
            // x moves one cell towards toX each turn, and no frame runs when it is already there.
            // From x = 0 to 3 that is three moves, each followed by Run(0.2f), which is ceil(0.2 /
            // (1/30) - 0.0001) = 6 frames.
            for (int x = c.Cell.Coordinates.X; x != toX; x += Math.Sign(toX - x))
            {
                c.Cell = new HexCell(x + Math.Sign(toX - x), toZ);
                PlayerLoop.Run(0.2f);
            }
        }

        // Frames until the show has played and gone, printing each change with the show's clock.
        private static void Watch()
        {
            // The last text printed for each text object; for the hero slots, the first slot holds
            // the joined names.
            var seen = new Dictionary<UnityEngine.Object, string>();
            // How many one-shots of each source were already printed, so each one is printed once.
            var shots = new Dictionary<AudioSource, int>();
            // Sources already reported as playing; Add fails while a source stays in the set, so a
            // play prints once until it stops.
            var playing = new HashSet<AudioSource>();
            string[] watched = { "Header", "Counter", "AwardTitle", "Blurb", "Value", "Footer" };
            float start = Time.unscaledTime;
            bool shown = false;
            string Clock() => string.Format("[{0,6:0.00}s] ", Time.unscaledTime - start);
            // The cap ends the loop if the overlay never appears or never closes.
            while (Time.unscaledTime - start < 300f)
            {
                PlayerLoop.Step(1f / 30f);
                string clock = Clock();
                // FindObjectsOfTypeAll includes inactive objects, so hidden texts are filtered out
                // here.
                var texts = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(t => t.gameObject.activeInHierarchy).ToList();
                foreach (TextMeshProUGUI t in texts.Where(t => watched.Contains(t.name)))
                {
                    // Unchanged text is skipped. An empty text is recorded but not printed, so a
                    // text that is cleared and refilled prints again.
                    if (seen.TryGetValue(t, out string was) && was == t.text) continue;
                    seen[t] = t.text;
                    if (t.text != "") Console.WriteLine(clock + t.name + ": " + t.text);
                }
                // Slots come in creation order and print as one line, keyed on the first slot,
                // only when the joined names change.
                List<TextMeshProUGUI> slots = texts.Where(t => t.name == "Name").ToList();
                string names = string.Join(", ", slots.Select(t => t.text));
                if (slots.Count > 0 && (!seen.TryGetValue(slots[0], out string had) || had != names))
                {
                    seen[slots[0]] = names;
                    Console.WriteLine(clock + "Heroes: " + names);
                }
                foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
                {
                    shots.TryGetValue(s, out int n);
                    // Skip(n) leaves only the one-shots added since the last frame.
                    foreach (var shot in s.OneShots.Skip(n)) Console.WriteLine(clock + "Sound: " + shot.clip.name);
                    shots[s] = s.OneShots.Count;
                    if (s.isPlaying && s.clip != null && playing.Add(s)) Console.WriteLine(clock + "Sound: " + s.clip.name);
                    if (!s.isPlaying) playing.Remove(s);
                }
                // shown latches once any active canvas is seen, and the loop ends on the first
                // frame after that with none active.
                bool active = Resources.FindObjectsOfTypeAll<Canvas>().Any(c => c.gameObject.activeInHierarchy);
                if (shown && !active) break;
                shown |= active;
            }
            Console.WriteLine(Clock() + "The show is over.");
        }
    }
}
