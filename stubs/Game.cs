// Stand-in for the game: the types and members Run Awards reads and patches, settable so the host's
// part can lay out a party. Its methods do only what lets the patches see the event; the patched ones
// are kept out of inlining so Harmony's patches hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Burst2Flame;
using HexMapTools;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public enum BattleStat
{
    DamageDealt, DamageTaken, SummonDamageDealt, DamageReflected, Healing, HealingReceived,
    DamageBlockedAll, DamageBlockedRanged, DamageBlockedMelee, DamageIgnored, DamageIgnoredRanged,
}

public enum TriggerType { OnHit, OnCriticalSkillUsedDelayed, OnEvadeOrDeflect }

public enum EnemyType { Normal, MiniBoss, Boss }

public class Character
{
    public string Guid, CharacterName;
    public int TeamIndex, OwnerID, ControllerPlayerId;
    public Character SummonMaster;
    public bool IsSummon, IsNPC, IsAI, IsAIControlledPlayer, IsDead;
    public float Health = 100f, MaxHealth = 100f;
    public EnemyType EnemyType;
    public HexCell Cell;

    // Takes the amount off the target's health (a negative amount heals) and reports it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyAction(Character source, Character target, ActionInfo actionInfo, float amount)
    {
        if (amount < 0f)
        {
            target.Health = Mathf.Min(target.MaxHealth, target.Health - amount);
            StatManager.ModifyBattleStat(source, BattleStat.Healing, -amount);
            StatManager.ModifyBattleStat(target, BattleStat.HealingReceived, -amount);
            return;
        }
        target.Health = Mathf.Max(0f, target.Health - amount);
        // A summon's damage is reported as its master's summon damage.
        if (source?.SummonMaster != null) StatManager.ModifyBattleStat(source.SummonMaster, BattleStat.SummonDamageDealt, amount);
        else StatManager.ModifyBattleStat(source, BattleStat.DamageDealt, amount);
        StatManager.ModifyBattleStat(target, BattleStat.DamageTaken, amount);
        if (target.Health <= 0f) target.ProcessDeath();
    }

    // An action that may miss: a miss is shown over the target instead of applied.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyActionMeasured(Character source, Character target, ActionInfo actionInfo, float amount, bool hit)
    {
        if (hit) ApplyAction(source, target, actionInfo, amount);
        else target.ShowOverheadMessage("Miss");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessDeath()
    {
        if (Health <= 0f) IsDead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessSkillTriggers(TriggerType triggerType) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowOverheadMessage(string message) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PerformAction(ActionInfo actionInfo, Character target, int multipleHitIndex) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PerformAction(ActionInfo actionInfo, HexCell cell, int multipleHitIndex) { }
}

public static class StatManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ModifyBattleStat(Character character, BattleStat battleStat, float amount) { }
}

public static class QuestManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ActivateQuest() { }
}

public static class AdventureRewards
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OpenAdventureRewards(bool victory) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CloseAdventureRewards() { }
}

public sealed class ObservableQuestData
{
}

public sealed class CharacterQuestStats
{
    public Character Character;
    public Dictionary<int, float> QuestStats = new Dictionary<int, float>();
    public List<Item> Items = new List<Item>();
}

public class Root
{
    private static readonly Color[] PlayerColors = { new Color(0.85f, 0.3f, 0.25f), new Color(0.3f, 0.55f, 0.9f), new Color(0.35f, 0.8f, 0.4f), new Color(0.9f, 0.75f, 0.25f) };

    public List<Character> PartyCharacters = new List<Character>();
    public bool PlayingRoguelike;
    public List<CharacterQuestStats> QuestStats = new List<CharacterQuestStats>();
    public Dictionary<int, string> ConnectionNameDict = new Dictionary<int, string>();

    public Color GetPlayerControllerColor(int ownerId, int controllerPlayerId) => PlayerColors[(ownerId + controllerPlayerId) % PlayerColors.Length];

    public string ConnectionNameDictFiltered(int ownerId) => ConnectionNameDict[ownerId];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObservableQuestDataDidSet(ObservableQuestData val) { }
}

public class NetworkingManager
{
    public static NetworkingManager Instance;

    public bool IsServer;
    public bool IsPlayingAsSinglePlayer;
    // The network session: an Observer<Root> while one runs.
    public object NetworkManager;
}

public class MessageWindowManager
{
    public static MessageWindowManager instance;

    public bool TextInputIsFocused;
}

public class Portrait
{
    public Character Character;
    private RawImage playerImage;

    public Portrait(Character character, RawImage image)
    {
        Character = character;
        playerImage = image;
    }
}

public class PortraitManager
{
    public static PortraitManager Instance;

    private Portrait[] portraits;

    public PortraitManager(params Portrait[] shown)
    {
        portraits = shown;
    }
}

public class SoundManager
{
    public static SoundManager instance;

    private AudioMixerGroup sfxMixerGroup;

    public SoundManager(AudioMixerGroup sfx)
    {
        sfxMixerGroup = sfx;
    }
}

public class HexCell
{
    public HexCoordinates Coordinates;

    public HexCell(int x, int z)
    {
        Coordinates = new HexCoordinates(x, z);
    }
}

namespace HexMapTools
{
    // Cube coordinates: Y follows from X and Z.
    public readonly struct HexCoordinates
    {
        public HexCoordinates(int x, int z)
        {
            X = x;
            Z = z;
        }

        public int X { get; }
        public int Z { get; }
        public int Y => -X - Z;
    }
}

namespace Burst2Flame
{
    public sealed class ActionInfo : Object
    {
    }

    public sealed class Item
    {
        public bool IsConsumable;
        public ActionInfo ConsumableAction;
    }

    public class Game
    {
        public static Game Instance;

        public List<Item> Items = new List<Item>();
    }
}

namespace Burst2Flame.Observable
{
    public class Observer<T>
    {
        public T Root;
    }
}
