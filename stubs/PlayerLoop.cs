// Stand-in for Unity's player loop, for the host's part (example/ and tests/): each Step is one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityHost
{
    public static class PlayerLoop
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        // The keys are down (GetKeyDown and GetKey) during the next frame only.
        public static void Press(params KeyCode[] keys) => Pressed.UnionWith(keys);

        // One frame: advances unscaled time, calls Update on each enabled behaviour whose object is
        // active, then steps the coroutines that were running before the frame began.
        public static void Step(float seconds = 1f / 60f)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Input.Down.Clear();
            Input.Down.UnionWith(Pressed);
            Pressed.Clear();

            List<MonoBehaviour> live = UnityEngine.Object.Live.OfType<MonoBehaviour>().ToList();
            var routines = live.SelectMany(b => b.Coroutines.Select(c => (b, c))).ToList();
            foreach (MonoBehaviour b in live)
                if (!b.Destroyed && b.enabled && b.gameObject.activeInHierarchy) b.SendMessage("Update");
            foreach ((MonoBehaviour b, Coroutine c) in routines)
            {
                if (c.Done || b.Destroyed || !b.gameObject.activeInHierarchy) continue;
                c.Step();
                if (c.Done) b.Coroutines.Remove(c);
            }

            Input.Down.Clear();
            UnityEngine.Object.FlushDestroyed();
        }

        // Frames of the given length until the given time has passed.
        public static void Run(float seconds, float step = 1f / 30f)
        {
            int frames = (int)Math.Ceiling(seconds / step - 1e-4);
            for (int i = 0; i < frames; i++) Step(step);
        }
    }
}
