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
            var preview = (KeyboardShortcut)config["Debug", "PreviewKey"].DefaultValue;
            Assert.Equal(KeyCode.A, preview.MainKey);
            Assert.Equal(new[] { KeyCode.LeftControl, KeyCode.LeftShift }, preview.Modifiers);
        }
    }
}
