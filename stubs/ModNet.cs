// Stand-in for ModNet (com.belretec.modnet), the mods' network channel. One process plays every
// machine, so Send hands the payload to each handler registered for the channel.
using System;
using System.Collections.Generic;

namespace ModNet
{
    public sealed class ModNetPeer
    {
        public string Name;
    }

    public sealed class ModNetMessage
    {
        public string Payload;
        public ModNetPeer Sender;
    }

    public static class ModNetApi
    {
        private static readonly Dictionary<string, List<Action<ModNetMessage>>> Handlers = new Dictionary<string, List<Action<ModNetMessage>>>();

        public static bool IsMultiplayer { get; set; }

        // The machine this process plays, named as the sender of what it sends.
        public static ModNetPeer LocalPeer { get; } = new ModNetPeer { Name = "Host" };

        public static void Register(string channel, Action<ModNetMessage> handler)
        {
            if (!Handlers.TryGetValue(channel, out List<Action<ModNetMessage>> list)) Handlers[channel] = list = new List<Action<ModNetMessage>>();
            list.Add(handler);
        }

        // Delivered only in a multiplayer game with a handler on the channel; target null means everyone.
        public static bool Send(string channel, string payload, ModNetPeer target)
        {
            if (!IsMultiplayer || !Handlers.TryGetValue(channel, out List<Action<ModNetMessage>> list) || list.Count == 0) return false;
            var message = new ModNetMessage { Payload = payload, Sender = LocalPeer };
            foreach (Action<ModNetMessage> handler in list.ToArray()) handler(message);
            return true;
        }
    }
}
