using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityHost;
using Xunit;

namespace RunAwards.Tests
{
    public class ShowArtTests
    {
        private static byte Alpha(Sprite s, int x, int y) => s.texture.Pixels[y * s.texture.width + x].a;

        [Fact]
        public void TheDrawnSpritesHaveTheirShapes()
        {
            // The disc and the glow: clear at the corners, solid or brightest in the middle.
            Assert.Equal(0, Alpha(ShowArt.Disc, 0, 0));
            Assert.Equal(255, Alpha(ShowArt.Disc, 64, 64));
            Assert.Equal(0, Alpha(ShowArt.Glow, 0, 0));
            Assert.True(Alpha(ShowArt.Glow, 64, 64) > Alpha(ShowArt.Glow, 64, 100));
            // The panel is filled and the frame only bordered, both with clear rounded corners and
            // a 9-slice border that clears the corner radius.
            Assert.Equal(255, Alpha(ShowArt.Panel, 32, 32));
            Assert.Equal(0, Alpha(ShowArt.Frame, 32, 32));
            Assert.Equal(255, Alpha(ShowArt.Panel, 1, 32));
            Assert.Equal(255, Alpha(ShowArt.Frame, 1, 32));
            Assert.Equal(0, Alpha(ShowArt.Panel, 0, 0));
            Assert.Equal(0, Alpha(ShowArt.Frame, 0, 0));
            Assert.Equal(20f, ShowArt.Frame.border.x);
            // The star: solid at its centre and just under its top point, clear between two points.
            Assert.Equal(255, Alpha(ShowArt.Star, 64, 64));
            Assert.Equal(255, Alpha(ShowArt.Star, 64, 118));
            Assert.Equal(0, Alpha(ShowArt.Star, 31, 108));
            // The rays fade out at the centre and past the rim; the square is solid white.
            Assert.Equal(0, Alpha(ShowArt.Rays, 256, 256));
            Assert.Equal(0, Alpha(ShowArt.Rays, 0, 0));
            Assert.Contains(ShowArt.Rays.texture.Pixels, p => p.a > 100);
            Assert.All(ShowArt.Square.texture.Pixels, p => Assert.Equal(255, p.a));
        }

        [Fact]
        public void RevealsPlayTheirStingsOnTheSfxGroupAtTheVolumeAndCutTheDrumroll()
        {
            Character a = Host.Hero("A"), b = Host.Hero("B"), e = Host.Enemy("E", 1000f);
            Host.Start(true, false, a, b);
            Character.ApplyAction(a, e, null, 50f);
            Character.ApplyAction(e, b, null, 100f);
            Plugin.Volume.Value = 0.4f;
            AudioSource[] sources = Resources.FindObjectsOfTypeAll<AudioSource>();
            int before = sources.Sum(s => s.OneShots.Count);
            bool rolled = false;
            try
            {
                AdventureRewards.OpenAdventureRewards(true);
                for (int i = 0, shots = before; i < 3000 && (i < 60 || Host.Playing); i++)
                {
                    PlayerLoop.Step(1f / 30f);
                    rolled |= sources.Any(s => s.isPlaying && s.clip != null);
                    int now = sources.Sum(s => s.OneShots.Count);
                    // The drumroll stops at each reveal.
                    if (now > shots) Assert.DoesNotContain(sources, s => s.isPlaying && s.clip != null);
                    shots = now;
                    if (i % 10 == 0) PlayerLoop.Press(KeyCode.Space);
                }
            }
            finally { Plugin.Volume.Value = 0.7f; }

            // Roasts first (Floor Inspector, Punching Bag, Pacifist), then brags, then the MVP.
            var played = sources.SelectMany(s => s.OneShots).Skip(before).ToList();
            Assert.True(rolled);
            Assert.Equal(new[] { "womp", "womp", "womp", "fanfare", "fanfare", "mvp" }, played.Select(p => p.clip.name.Replace("RunAwards.", "")));
            Assert.All(played, p => Assert.Same(Host.Sfx, p.group));
            Assert.All(played, p => Assert.Equal(0.4f, p.volume));

            var peaks = new Dictionary<string, float> { ["fanfare"] = 0.8f, ["mvp"] = 0.8f, ["womp"] = 0.75f };
            foreach (AudioClip clip in played.Select(p => p.clip).Distinct())
                Assert.Equal(peaks[clip.name.Replace("RunAwards.", "")], Peak(clip), 3);
            Assert.True(Peak(sources.Single(s => s.clip != null).clip) > 0.1f);
        }

        private static float Peak(AudioClip clip)
        {
            var data = new float[clip.samples];
            clip.GetData(data, 0);
            return data.Max(System.Math.Abs);
        }
    }
}
