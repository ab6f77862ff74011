/*
 * Checks what the plug-in does when Host loads it: the load message, the eight settings and their
 * defaults, the clamping of MaxAwards, and the components on the RunAwards object. It also checks
 * that ModNet and Mods Menu are joined only on the load where they are installed. Settings changed
 * here are put back to their defaults in finally blocks.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace RunAwards.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadsAndBindsItsSettingsWithTheirDefaults()
        {
            var config = Host.Plugin.Config;

            Assert.Contains("Run Awards v0.2.1 loaded.", Host.Log);
            Assert.Equal(8, config.Count);
            Assert.Equal(true, config["General", "Enabled"].DefaultValue);
            Assert.Equal(8, config["Show", "MaxAwards"].DefaultValue);
            Assert.Equal(1f, config["Show", "Speed"].DefaultValue);
            Assert.Equal(true, config["Show", "Roasts"].DefaultValue);
            Assert.Equal(true, config["Show", "OddStats"].DefaultValue);
            Assert.Equal(0.7f, config["Audio", "Volume"].DefaultValue);
            Assert.Equal(false, config["Debug", "LogStats"].DefaultValue);
            // The default is Ctrl+Shift+A, the same chord Host.PressPreviewKey sends.
            var preview = (KeyboardShortcut)config["Debug", "PreviewKey"].DefaultValue;
            Assert.Equal(KeyCode.A, preview.MainKey);
            Assert.Equal(new[] { KeyCode.LeftControl, KeyCode.LeftShift }, preview.Modifiers);
        }

        [Theory]
        [InlineData(99, 15)]
        [InlineData(0, 3)]
        public void MaxAwardsIsKeptWithinItsRange(int set, int kept)
        {
            try
            {
                // Out-of-range values are clamped, not rejected: 99 is kept as the top of 15, and
                // 0 as the bottom of 3.
                Plugin.MaxAwards.Value = set;
                Assert.Equal(kept, Plugin.MaxAwards.Value);
            }
            finally { Plugin.MaxAwards.Value = 8; }
        }

        [Fact]
        public void CarriesItsPartsAndJoinsModNetAndModsMenuOnlyWhenInstalled()
        {
            GameObject go = Host.RunAwardsObject;
            // HideAndDontSave keeps the object out of the scene hierarchy and out of saved scenes.
            Assert.Equal(HideFlags.HideAndDontSave, go.hideFlags);
            Assert.NotNull(go.GetComponent<Runner>());
            Assert.NotNull(go.GetComponent<ShowAudio>());
            Assert.NotNull(go.GetComponent<AwardShow>());

            // This flag was recorded during the first load, before the ModNet and Mods Menu
            // plug-in entries were added.
            Assert.False(Host.JoinedWithoutThem);
            Assert.NotNull(ModsMenu.ModsMenuApi.Open(Plugin.PluginGuid));
            ModNet.ModNetApi.IsMultiplayer = true;
            try { Assert.True(ModNet.ModNetApi.Send("runawards", "x|1|x", null)); }
            finally { ModNet.ModNetApi.IsMultiplayer = false; }
        }
    }
}
