/*
 * Decides who counts as a hero and how each one is keyed, reading the party from the networking
 * manager's root. Party filters the root's party list through IsHero, Credit hands a summon's
 * credit to its master, and Key gives the string that RunStats and Runner use to tell heroes
 * apart.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RunAwards
{
    /// <summary>Who the party is, and how each hero is told apart.</summary>
    internal static class Heroes
    {
        internal static Root Root
        {
            get
            {
                NetworkingManager m = NetworkingManager.Instance;
                // Before a network manager exists this gives null, which Party turns into an empty
                // party and BuildLocal into a non-roguelike snapshot.
                if (m == null || m.NetworkManager is null) return null;
                return ((Burst2Flame.Observable.Observer<Root>)m.NetworkManager).Root;
            }
        }

        internal static bool IsServer
        {
            get
            {
                NetworkingManager m = NetworkingManager.Instance;
                return m != null && m.IsServer;
            }
        }

        internal static bool IsHero(Character c)
        {
            // Team 0, no summon master, not a summon, not an NPC, and either not AI or an
            // AI-controlled player; pets and enemies fail here.
            return !(c is null) && c.TeamIndex == 0 && c.SummonMaster is null && !c.IsSummon && !c.IsNPC
                && (!c.IsAI || c.IsAIControlledPlayer);
        }

        /// <summary>The hero who gets the credit: the character itself, or the hero who summoned it.</summary>
        internal static Character Credit(Character c)
        {
            if (c is null) return null;
            if (IsHero(c)) return c;
            Character master = c.SummonMaster;
            // A summon only earns credit if its master is itself a hero; otherwise nobody gets it.
            if (master is null || !IsHero(master)) return null;
            return master;
        }

        internal static string Key(Character c)
        {
            string guid = c.Guid;
            if (!string.IsNullOrEmpty(guid)) return guid;
            // Without a Guid the key is built from the name, so two such heroes with the same name
            // share one key.
            return "n:" + SafeName(c);
        }

        internal static string SafeName(Character c)
        {
            try
            {
                // A null name and any exception while reading it both give "Hero".
                return c.CharacterName ?? "Hero";
            }
            catch
            {
                return "Hero";
            }
        }

        internal static List<Character> Party()
        {
            Root root = Root;
            List<Character> party = root?.PartyCharacters;
            if (party != null) return party.Where(IsHero).ToList();
            // No root or no party list gives an empty list, never null.
            return new List<Character>();
        }
    }
}
