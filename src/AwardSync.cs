using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RunAwards
{
    /// <summary>
    /// Run Awards in a multiplayer game.
    ///
    /// The awards show happens on every machine, and every machine has to play
    /// the same one, so the numbers have to come from somewhere. Stats a client can
    /// see locally are theirs; the rest belong to the host, who broadcasts them over
    /// ModNet's "runawards" channel when the adventure is over. Clients wait a few
    /// seconds for that and fall back to their own numbers, so nobody is stuck on a
    /// host without the mod.
    /// </summary>
    internal static class AwardSync
    {
        private const string Channel = "runawards";

        private static bool _available;
        private static Snapshot _received;
        /// <summary>
        /// Starts far in the past so Received treats nothing as fresh before the first "done"
        /// arrives.
        /// </summary>
        private static float _receivedAt = -999f;
        /// <summary>
        /// Id of the adventure whose "hero" lines are being collected; -1 matches no seed, since
        /// Seed is never below 1.
        /// </summary>
        private static int _incomingId = -1;
        private static readonly List<HeroStats> Incoming = new List<HeroStats>();

        internal static void Init()
        {
            // Set only after ModNet was found, so InMultiplayer stays false and nothing reaches
            // Bridge without it.
            _available = true;
            Bridge.Hook();
        }

        internal static bool InMultiplayer
        {
            get { return _available && IsMultiplayer(); }
        }

        // Kept here, not in Bridge, so ModNet's calls (which simply don't exist on an
        // installation without it) aren't touched until they're needed.
        // See the note above Send.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsMultiplayer()
        {
            return Bridge.IsMultiplayer();
        }

        /// <summary>The host's numbers, if they arrived recently enough to still be this adventure.</summary>
        internal static Snapshot Received(float maxAge)
        {
            // Null until a "done" message has arrived from the host.
            if (_received == null) return null;
            // Older than maxAge is taken to belong to an earlier adventure and ignored.
            if (Time.unscaledTime - _receivedAt > maxAge) return null;
            return _received;
        }

        internal static void Share(Snapshot s)
        {
            if (!InMultiplayer) return;
            // The seed tags every line of this send, so the receiver can tell one send from the
            // next and drop leftovers.
            int id = s.Seed;
            int sent = 0;
            foreach (HeroStats h in s.Heroes)
            {
                // Invariant culture keeps the decimal point a dot, so the receiver's invariant
                // parse reads it on any locale; "0.#" keeps at most one decimal, so 12.34 goes out
                // as 12.3.
                string values = string.Join(",", h.Values.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture)));
                if (Send(string.Format("hero|{0}|{1}|{2}", id, h.Key, values))) sent++;
            }
            // Sent last: the receiver only builds a snapshot on "done", from the hero lines
            // gathered before it under the same id.
            bool done = Send(string.Format("done|{0}|{1}|{2}|{3}", id, s.Heroes.Count, s.Roguelike ? 1 : 0, s.Known));
            Plugin.ModLog.LogInfo(done && sent == s.Heroes.Count
                ? string.Format("Sent the final stats ({0} heroes) to the other players.", sent)
                : string.Format("Could not send all final stats (heroes {0}/{1}, done {2}): ModNet not ready?", sent, s.Heroes.Count, done));
        }

        // ModNet's API lives in ModNet.dll. Everything that touches it goes through
        // Bridge, which is only ever reached from methods marked NoInlining and from
        // the handler registered once ModNet was found.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Send(string payload)
        {
            return Bridge.Send(payload);
        }

        private static class Bridge
        {
            internal static bool IsMultiplayer()
            {
                return ModNet.ModNetApi.IsMultiplayer;
            }

            internal static bool Send(string payload)
            {
                // Null is passed as the last argument of ModNet's Send.
                return ModNet.ModNetApi.Send(Channel, payload, null);
            }

            internal static void Hook()
            {
                // Sender can be absent, so the name is read with ?. and the log falls back to "the
                // host".
                ModNet.ModNetApi.Register(Channel, msg => OnMessage(msg.Payload, msg.Sender?.Name));
            }
        }

        private static void OnMessage(string payload, string sender)
        {
            string[] p = payload.Split('|');
            int id;
            // Lines with fewer than three fields or a non-numeric id are dropped quietly.
            if (p.Length < 3 || !int.TryParse(p[1], out id)) return;
            // A new id starts a new collection, so heroes from an earlier send never mix into this
            // one.
            if (id != _incomingId)
            {
                _incomingId = id;
                Incoming.Clear();
            }
            switch (p[0])
            {
                case "hero":
                    if (p.Length < 4) break;
                    var h = new HeroStats(p[2], "Hero");
                    string[] parts = p[3].Split(',');
                    // Extra values are ignored and missing ones stay 0, so a sender with a
                    // different stat count still parses.
                    for (int i = 0; i < parts.Length && i < HeroStats.Count; i++)
                    {
                        // A value that fails to parse is left as 0.
                        float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out h.Values[i]);
                    }
                    Incoming.Add(h);
                    break;

                case "done":
                    if (p.Length < 5) break;
                    int sentCount;
                    // The count the host says it sent; only logged, so a shortfall shows as e.g.
                    // "3/4 heroes".
                    int.TryParse(p[2], out sentCount);
                    int known;
                    int.TryParse(p[4], out known);
                    _received = new Snapshot { Known = known, Roguelike = p[3] == "1", Source = "host", Seed = id };
                    // Copies the heroes out, since Incoming keeps being reused for later messages.
                    _received.Heroes.AddRange(Incoming);
                    _receivedAt = Time.unscaledTime;
                    Plugin.ModLog.LogInfo(string.Format("Got the final stats from {0}: {1}/{2} heroes.",
                        sender ?? "the host", Incoming.Count, sentCount));
                    // A later send under the same id starts from an empty list.
                    Incoming.Clear();
                    break;
            }
        }
    }
}
