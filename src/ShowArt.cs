using System;
using UnityEngine;

namespace RunAwards
{
    /// <summary>
    /// UI textures, drawn in code because the mod has no asset pipeline.
    /// </summary>
    internal static class ShowArt
    {
        /// <summary>A rounded square, used for every panel and banner.</summary>
        internal static Sprite Panel => _panel ??= RoundedRect(64, 18, 0);
        /// <summary>The same rounded square with a white border baked in.</summary>
        internal static Sprite Frame => _frame ??= RoundedRect(64, 18, 4);
        /// <summary>
        /// A 128-pixel star with its points at 0.48 of the size, so the tips stop just short of the
        /// edge and stay antialiased.
        /// </summary>
        internal static Sprite Star => _star ??= MakeStar(128);
        /// <summary>
        /// 512 pixels across because thin rays alias at small sizes; 18 rays around the circle.
        /// </summary>
        internal static Sprite Rays => _rays ??= MakeRays(512, 18);
        internal static Sprite Glow => _glow ??= MakeGlow(128);
        /// <summary>
        /// A solid white square for tinted fills; 4x4 so bilinear sampling at its edges still reads
        /// full white.
        /// </summary>
        internal static Sprite Square => _square ??= MakeSquare();
        internal static Sprite Disc => _disc ??= MakeDisc(128);
        private static Sprite _panel, _frame, _star, _rays, _glow, _square, _disc;

        /// <summary>
        /// Clamp keeps edge pixels from bleeding in from the opposite side under bilinear
        /// filtering. HideAndDontSave keeps the texture alive across scene loads, and Unity never
        /// unloads it on its own.
        /// </summary>
        private static Texture2D NewTexture(int w, int h)
        {
            // No mipmaps: these are drawn at roughly their own size in the UI.
            return new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }

        /// <summary>
        /// Uploads the pixels and wraps them in a sprite with the given 9-slice border.
        /// </summary>
        private static Sprite Finish(Texture2D t, Color32[] px, Vector4 border = default)
        {
            t.SetPixels32(px);
            // Passing true frees the CPU copy once uploaded; the pixels cannot be read or changed
            // afterwards.
            t.Apply(false, true);
            // 100 pixels per unit, pivot in the middle, and FullRect so the 9-slice border can
            // stretch the sprite.
            var sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect, border);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Coverage 0..1 to an alpha byte; values outside that range are clamped first, so 1.3
        /// gives 255 and -0.2 gives 0.
        /// </summary>
        private static byte A(float a) => (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f);

        /// <summary>
        /// Signed distance to a rounded square of the given half size and corner radius.
        /// </summary>
        private static float RoundedBoxSdf(float x, float y, float half, float radius)
        {
            // Distance past the flat part of each side. With half 31.5 and radius 18, the corner
            // arc's centre sits 13.5 from the middle on each axis.
            float qx = Mathf.Abs(x) - (half - radius), qy = Mathf.Abs(y) - (half - radius);
            // Outside, the length of the corner offset; inside, the larger (negative) axis
            // distance. Subtracting the radius rounds the corners.
            return new Vector2(Mathf.Max(qx, 0), Mathf.Max(qy, 0)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0) - radius;
        }

        /// <summary>
        /// One distance field painted over the whole square, so every edge and corner is
        /// drawn alike. The panel and its border are the same field at two coverages,
        /// which keeps the border's arc concentric with the panel.
        /// </summary>
        private static Sprite RoundedRect(int size, int radius, float outline)
        {
            var t = NewTexture(size, size);
            var px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are sampled at +0.5. The half size is shrunk by half a pixel
                    // so the outermost pixel row still gets partial coverage.
                    float sdf = RoundedBoxSdf(x + .5f - half, y + .5f - half, half - .5f, radius);
                    // The border is the band of width outline just inside the edge.
                    float cov = Mathf.Clamp01(.5f - sdf);
                    if (outline > 0)
                        cov = Mathf.Min(cov, Mathf.Clamp01(sdf + outline + .5f));
                    px[y * size + x] = new Color32(255, 255, 255, A(cov));
                }

            // The slice margins clear the corner radius.
            int m = radius + 2;
            // With radius 18 the margins are 20, so stretching never distorts the rounded corners.
            return Finish(t, px, new Vector4(m, m, m, m));
        }

        private static Sprite MakeStar(int size)
        {
            var t = NewTexture(size, size);
            var px = new Color32[size * size];
            // The inner radius is 45% of the outer; 0.48 leaves a 2% margin for the antialiased
            // edge.
            float half = size / 2f, r = size * 0.48f, r2 = r * 0.45f;
            // Ten vertices, alternating between the outer and the inner radius.
            var v = new Vector2[10];
            for (int k = 0; k < 10; k++)
            {
                // The first vertex points straight up, and each step is 36 degrees, so even k is a
                // tip and odd k a notch.
                float ang = Mathf.PI / 2 + k * Mathf.PI / 5, len = (k % 2 == 0 ? r : r2);
                v[k] = new Vector2(Mathf.Cos(ang) * len, Mathf.Sin(ang) * len);
            }

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float sd = PolygonSdf(new Vector2(x + .5f - half, y + .5f - half), v);
                    // Half a pixel of softening each side of the edge, as in RoundedRect.
                    px[y * size + x] = new Color32(255, 255, 255, A(.5f - sd));
                }
            return Finish(t, px);
        }

        private static float PolygonSdf(Vector2 p, Vector2[] v)
        {
            // d holds the smallest squared distance, square-rooted only once at the end; s is the
            // sign, flipped on each edge crossing.
            float d = Vector2.Dot(p - v[0], p - v[0]), s = 1;
            for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
            {
                var e = v[j] - v[i];
                var w = p - v[i];
                // The closest point on edge j-i: the projection clamped to the segment's ends.
                var b = w - e * Mathf.Clamp01(Vector2.Dot(w, e) / Vector2.Dot(e, e));
                d = Mathf.Min(d, Vector2.Dot(b, b));
                bool c1 = p.y >= v[i].y, c2 = p.y < v[j].y, c3 = e.x * w.y > e.y * w.x;
                // Crossing count by winding: each edge the point straddles in y, with a matching
                // side, flips inside and outside. This holds for concave shapes such as the star.
                if ((c1 && c2 && c3) || (!c1 && !c2 && !c3)) s = -s;
            }
            return s * Mathf.Sqrt(d);
        }

        private static Sprite MakeRays(int size, int count)
        {
            var t = NewTexture(size, size);
            var px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + .5f - half), dy = (y + .5f - half);
                    // dist runs from 0 at the centre to 1 at the inscribed circle; the corners go
                    // past 1 and fade to zero.
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) / half;
                    // A cosine around the angle: count rays, count gaps, so every ray
                    // has the identical profile.
                    float ray = Mathf.Pow(Mathf.Clamp01(Mathf.Cos(Mathf.Atan2(dy, dx) * count) * .5f + .5f), 3);
                    // Fades out towards the rim and close to the centre.
                    float fall = Mathf.Clamp01(1 - dist) * Mathf.Clamp01(dist * 4);
                    px[y * size + x] = new Color32(255, 255, 255, A(ray * fall));
                }
            return Finish(t, px);
        }

        private static Sprite MakeGlow(int size)
        {
            var t = NewTexture(size, size);
            var px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + .5f - half), dy = (y + .5f - half);
                    // Linear falloff from 1 at the centre to 0 at the rim; squaring it softens the
                    // rim into a glow.
                    float e = Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy) / half);
                    px[y * size + x] = new Color32(255, 255, 255, A(e * e));
                }
            return Finish(t, px);
        }

        private static Sprite MakeDisc(int size)
        {
            var t = NewTexture(size, size);
            var px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + .5f - half), dy = (y + .5f - half);
                    // An antialiased edge one pixel inside the rim, so the disc never touches the
                    // texture's border.
                    px[y * size + x] = new Color32(255, 255, 255, A(.5f - (Mathf.Sqrt(dx * dx + dy * dy) - (half - 1))));
                }
            return Finish(t, px);
        }

        private static Sprite MakeSquare()
        {
            var t = NewTexture(4, 4);
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            return Finish(t, px);
        }
    }

    /// <summary>
    /// The show's sound: a drumroll that swells, musical stings, and a cymbal. Made in code
    /// for the same reason the art is - the mod ships no assets.
    /// </summary>
    internal class ShowAudio : MonoBehaviour
    {
        /// <summary>
        /// Two sources: the looping roll can be stopped without cutting off a sting playing over
        /// it.
        /// </summary>
        private AudioSource _roll, _oneShot;
        private AudioClip _rollClip, _fanfare, _womp, _mvp, _tick;
        /// <summary>
        /// The most recent instance; Awake overwrites it, so the last created one wins.
        /// </summary>
        internal static ShowAudio Instance;

        // SoundManager keeps its SFX mixer group private, so it is read by reflection.
        private static readonly HarmonyLib.AccessTools.FieldRef<SoundManager, UnityEngine.Audio.AudioMixerGroup> SfxGroup =
            HarmonyLib.AccessTools.FieldRefAccess<SoundManager, UnityEngine.Audio.AudioMixerGroup>("sfxMixerGroup");

        private void Awake()
        {
            // Sources are created in Awake so StopAll and StopRoll have them as soon as the
            // component exists.
            Instance = this;
            _roll = NewSource();
            _oneShot = NewSource();
        }

        private AudioSource NewSource()
        {
            // UI sound: not attached to any character, so it is 2D and pause-proof.
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0;
            s.ignoreListenerPause = true;
            return s;
        }

        private const int Rate = 44100;

        private void Route()
        {
            var sm = SoundManager.instance;
            // Without a SoundManager the output goes straight to the listener, bypassing the
            // game's SFX volume.
            var bus = sm != null ? SfxGroup(sm) : null;
            _roll.outputAudioMixerGroup = bus;
            _oneShot.outputAudioMixerGroup = bus;
            // Re-read on every play so a changed volume setting applies to the next sound.
            _roll.volume = _oneShot.volume = Plugin.Volume.Value;
        }

        private void Build()
        {
            // All clips are built together on first use, so the check on one covers the rest.
            if (_rollClip != null) return;
            // Six seconds of roll, the longest the build-up can run before the clip ends.
            _rollClip = Drumroll(6f);
            _fanfare = Fanfare(false);
            _mvp = Fanfare(true);
            _womp = Womp();
            _tick = Tick();
        }

        internal void StartRoll()
        {
            Build();
            Route();
            _roll.clip = _rollClip;
            // Restarts from the beginning so each reveal gets the full swell.
            _roll.time = 0;
            _roll.Play();
        }

        internal void StopRoll() => _roll.Stop();

        internal void Reveal(AwardKind kind)
        {
            Build();
            Route();
            // The roll is cut at the reveal so the sting lands on silence.
            StopRoll();
            _oneShot.PlayOneShot(kind == AwardKind.Mvp ? _mvp : kind == AwardKind.Roast ? _womp : _fanfare);
        }

        internal void TickSound()
        {
            Build();
            Route();
            // Played at 35% so the countdown ticks sit under the music.
            _oneShot.PlayOneShot(_tick, .35f);
        }

        internal void StopAll()
        {
            if (_roll != null) _roll.Stop();
            if (_oneShot != null) _oneShot.Stop();
        }

        private static AudioClip Clip(string name, float[] data)
        {
            // Mono at 44.1 kHz, not streamed, so the whole buffer is kept in memory.
            var c = AudioClip.Create("RunAwards." + name, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            c.hideFlags = HideFlags.HideAndDontSave;
            return c;
        }

        // A snare roll: about 26 jittered hits a second, each a burst of filtered noise
        // with a short thump under it.
        private static AudioClip Drumroll(float seconds)
        {
            // Six seconds at 44100 Hz gives 264600 samples.
            int n = (int)(seconds * Rate);
            var d = new float[n];
            // A fixed seed makes the roll sound the same on every run.
            var rng = new System.Random(7);
            float last = 0, lp = 0;
            double nextSwell = 0;
            // Far in the past, so before the first hit the envelope is effectively silent.
            int swellAt = -100000;
            float peak = 0;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                if (t >= nextSwell)
                {
                    swellAt = i;
                    // Each hit has a random peak between 0.55 and 1.0 so the roll does not sound
                    // mechanical.
                    peak = .55f + .45f * (float)rng.NextDouble();
                    // The next hit comes 1/26 s later, give or take 15%.
                    nextSwell = t + 1.0 / 26 * (0.85 + 0.3 * rng.NextDouble());
                }
                float since = (i - swellAt) / (float)Rate;
                // A hit decays to about 2% within 0.1 s, so one is nearly silent by the time the
                // next arrives.
                float env = peak * Mathf.Exp(-since * 38);

                // Smoothed noise minus its slow average: a hiss without the rumble.
                float noise = (float)(rng.NextDouble() * 2 - 1);
                last += (noise - last) * .35f;
                float hp = last - lp;
                lp += (last - lp) * .05f;

                // A 190 Hz body under the hiss, fading faster than the noise.
                float thump = Mathf.Sin(2 * Mathf.PI * 190f * since) * Mathf.Exp(-since * 60) * .4f;
                // The roll grows louder over its first two seconds.
                float build = Mathf.Lerp(.25f, 1f, Mathf.Clamp01(t / 2f));
                // The gain of 0.5 keeps the summed hits out of clipping.
                d[i] = (hp * 1.6f + thump) * env * build * .5f;
            }
            return Clip("drumroll", d);
        }

        // A note: fast attack, short release, six stacked harmonics.
        //
        // Every note that changes pitch does so continuously - a stepped change is
        // audible as a click.
        private static void Note(float[] d, float start, float dur, float freq, float amp,
            float brightness = 1, float bendTo = 0)
        {
            // Notes are summed into the buffer and cut off at its end, so a late note is
            // truncated.
            int s = (int)(start * Rate), len = (int)(dur * Rate);
            double ph = 0;
            for (int i = 0; i < len && s + i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // The bend is linear in frequency, from freq at the start to bendTo at the end.
                float f = bendTo > 0 ? Mathf.Lerp(freq, bendTo, t / dur) : freq;
                // Vibrato, so the note is alive for the seconds of ringing it has.
                f *= 1f + 0.006f * Mathf.Sin(2 * Mathf.PI * 5.5f * t) * Mathf.Clamp01(t * 3);
                // The phase is integrated rather than computed from t: a bend changes
                // the frequency mid-note, and sin(2*pi*f*t) would step its phase there.
                ph += 2 * Math.PI * f / Rate;
                // A 30 ms attack and an 80 ms release, both linear.
                float atk = Mathf.Clamp01(t / .03f);
                float rel = Mathf.Clamp01((dur - t) / .08f);
                float tone = 0;
                for (int h = 1; h <= 6; h++)
                    tone += Mathf.Sin((float)(ph * h)) / h * Mathf.Pow(brightness * Mathf.Clamp01(t * 12 + .3f), h - 1);
                // Added, not assigned, so overlapping notes mix together.
                d[s + i] += tone * amp * atk * rel;
            }
        }

        // A cymbal: high-passed noise that decays over the clip.
        private static void Cymbal(float[] d, float start, float dur, float amp)
        {
            int s = (int)(start * Rate), len = (int)(dur * Rate);
            // A fixed seed makes the cymbal repeatable.
            var rng = new System.Random(3);
            float last = 0;
            for (int i = 0; i < len && s + i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // A first difference of white noise, which tilts the energy towards the highs.
                float hp = noise - last;
                last = noise;
                // Decays to about 1/9 in one second.
                d[s + i] += hp * amp * Mathf.Exp(-t * 2.2f);
            }
        }

        // A C E G arpeggio landing on a held C6, with a cymbal on the last note.
        private static AudioClip Fanfare(bool big)
        {
            float total = big ? 2.6f : 1.5f;
            // The MVP version runs 2.6 s, the regular one 1.5 s.
            var d = new float[(int)(total * Rate)];
            // Arpeggio step length; the MVP steps a little slower.
            float g = big ? 0.14f : 0.11f;
            Note(d, 0, g, 523.25f, .22f);
            Note(d, g, g, 659.25f, .22f);
            Note(d, g * 2, g, 783.99f, .22f);
            // The top note holds until 50 ms before the clip ends, so its release finishes inside
            // the buffer.
            Note(d, g * 3, total - g * 3 - .05f, 1046.50f, .24f, 1f, 0);
            if (big)
            {
                // The MVP version holds a full chord under the top note.
                Note(d, g * 3, total - g * 3 - .05f, 659.25f, .14f);
                Note(d, g * 3, total - g * 3 - .05f, 783.99f, .14f);
                Cymbal(d, g * 3, 2f, .22f);
            }
            else Cymbal(d, g * 3, 1.1f, .12f);
            // Scaled to a fixed peak so both versions play equally loud, whatever sums the notes
            // and cymbal made.
            Normalize(d, .8f);
            return Clip(big ? "mvp" : "fanfare", d);
        }

        // Three descending notes, then a long sliding fall.
        private static AudioClip Womp()
        {
            // 2.2 s covers the three notes (ending at 1.04 s) and the one-second fall starting at
            // 1.08 s.
            var d = new float[(int)(2.2f * Rate)];
            Note(d, 0.00f, .32f, 392.00f, .25f, .55f);
            Note(d, 0.36f, .32f, 369.99f, .25f, .55f);
            Note(d, 0.72f, .32f, 349.23f, .25f, .55f);
            // Then a slow fall down to 300Hz - the "wah wah waaaaah".
            int s = (int)(1.08f * Rate), len = Rate;
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                // The fall starts one step below the last note.
                float f = Mathf.Lerp(329.63f, 300f, t) * (1f + 0.035f * Mathf.Sin(2 * Mathf.PI * 6 * t) * Mathf.Clamp01(t * 2));
                // Integrated phase, as in Note, so the slide has no clicks.
                ph += 2 * Math.PI * f / Rate;
                // A 30 ms attack, then a 250 ms fade at the end of the second.
                float e = Mathf.Clamp01(t / .03f) * Mathf.Clamp01((1 - t) / .25f);
                float tone = 0;
                for (int h = 1; h <= 6; h++)
                    tone += Mathf.Sin((float)(ph * h)) / h * Mathf.Pow(.55f, h - 1);
                d[s + i] += tone * .25f * e;
            }
            Normalize(d, .75f);
            return Clip("womp", d);
        }

        // A short click for the countdown.
        private static AudioClip Tick()
        {
            // 40 ms; the exponential has almost decayed to nothing by its end.
            var d = new float[(int)(.04f * Rate)];
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                d[i] = Mathf.Sin(2 * Mathf.PI * 1500f * t) * Mathf.Exp(-t * 140f) * .6f;
            }
            return Clip("tick", d);
        }

        private static void Normalize(float[] d, float peak)
        {
            float m = 0;
            foreach (float v in d) m = Mathf.Max(m, Mathf.Abs(v));
            // A silent buffer is left as is rather than dividing by zero.
            if (m <= 0) return;
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }
    }
}
