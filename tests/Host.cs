using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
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
