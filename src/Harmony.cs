/*
 * Uses Harmony patches on game methods to reset the per-run statistics when an adventure begins,
 * and to start the award show as the rewards screen opens and abort it when that screen closes.
 * Each patch catches its own exceptions and passes them to Tracker.Fail, so a failure is never
 * thrown into the patched game method.
 */
using HarmonyLib;

namespace RunAwards;

[HarmonyPatch(typeof(QuestManager), nameof(QuestManager.ActivateQuest))]
internal static class ActivateQuestPatch
{
    static void Postfix()
    {
        try { RunStats.Reset("adventure started"); }
        catch (System.Exception e) { Tracker.Fail(nameof(QuestManager.ActivateQuest), e); }
    }
}

[HarmonyPatch(typeof(Root), nameof(Root.ObservableQuestDataDidSet))]
internal static class QuestDataPatch
{
    /// <summary>
    /// Holds whether the previous quest data was non-null, so the postfix can detect the change
    /// from no quest to a quest.
    /// </summary>
    static bool _hadQuest;

    static void Postfix(ObservableQuestData val)
    {
        try
        {
            var active = val is not null;
            // Resets only on that change, and only when not the server, so repeated sets during
            // one quest keep the stats.
            if (active && !_hadQuest && !Heroes.IsServer)
                RunStats.Reset("adventure started, seen as a client");
            _hadQuest = active;
        }
        catch (System.Exception e) { Tracker.Fail(nameof(Root.ObservableQuestDataDidSet), e); }
    }
}

[HarmonyPatch(typeof(AdventureRewards), nameof(AdventureRewards.OpenAdventureRewards))]
internal static class OpenRewardsPatch
{
    static void Prefix(bool victory)
    {
        try { AwardShow.OnAdventureEnd(victory); }
        catch (System.Exception e) { Tracker.Fail(nameof(AdventureRewards.OpenAdventureRewards), e); }
    }
}

[HarmonyPatch(typeof(AdventureRewards), nameof(AdventureRewards.CloseAdventureRewards))]
internal static class CloseRewardsPatch
{
    static void Postfix()
    {
        try { AwardShow.Instance?.Abort("rewards screen closed"); }
        catch (System.Exception e) { Tracker.Fail(nameof(AdventureRewards.CloseAdventureRewards), e); }
    }
}
