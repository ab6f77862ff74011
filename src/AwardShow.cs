/*
 * Plays an end-of-adventure awards ceremony as a full-screen overlay built from code.
 * OnAdventureEnd captures a stats snapshot and arms a delayed start; Tick, called each frame from
 * Update, starts the show once the delay, and on a client the host's stats, allow it, then
 * advances a show clock and runs the tween list and the confetti. Play picks the awards and lays
 * out one slot per hero, then the Run coroutine walks through intro, each award, the MVP finale
 * and a fade-out, pacing itself with Wait and Drumroll. The coroutines only queue tweens through
 * Animate and Tick applies them, so animation and pacing share the one clock that _advance and
 * _skipAll interrupt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunAwards
{
    // The show itself: a UGUI overlay canvas, built the first time a show
    // plays and driven from Update on its own clock (unscaled time multiplied
    // by the Speed setting).
    class AwardShow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnAdventureEnd reaches the show through it and does nothing while it is
        /// null.
        /// </summary>
        internal static AwardShow Instance;

        // Resolution-independent coordinates: the canvas scales to the screen,
        // so every slot is this many units however the window nests.
        const float SlotW = 180f, SlotH = 236f, SlotGap = 28f, PortraitSize = 150f;

        /// <summary>
        /// Built once by Build and then reused; null means Build has not run yet, which Play
        /// checks.
        /// </summary>
        Canvas _canvas;
        /// <summary>
        /// Fades the whole overlay, backdrop included, through its alpha.
        /// </summary>
        CanvasGroup _group;
        RectTransform _rays, _titleBlock, _row, _confettiRoot;
        TextMeshProUGUI _header, _counter, _title, _blurb, _value, _footer;
        TMP_FontAsset _bodyFont, _titleFont;
        /// <summary>
        /// One entry per hero in snapshot order, rebuilt from scratch by SetUpSlots for every show.
        /// </summary>
        readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Pooled confetti pieces; a piece with Life at or below zero is idle and may be reused by
        /// Burst.
        /// </summary>
        readonly List<Confetto> _confetti = new List<Confetto>();
        /// <summary>
        /// Pending and running animations, applied each frame by RunTweens against _clock.
        /// </summary>
        readonly List<Tween> _tweens = new List<Tween>();
        /// <summary>
        /// Non-null exactly while the Run coroutine is live; Playing and Abort rely on it, so Run
        /// and Abort both set it back to null when the show stops.
        /// </summary>
        Coroutine _running;
        /// <summary>
        /// _advance is set by a click or key and consumed by the next Wait or Drumroll that sees
        /// it; _skipAll, set by the skip label, makes every later wait and award loop end at once.
        /// </summary>
        bool _advance, _skipAll;
        /// <summary>
        /// Show time in seconds since Run began, already multiplied by Speed; every tween start and
        /// Wait deadline is measured on it.
        /// </summary>
        float _clock;

        /// <summary>
        /// Armed by OnAdventureEnd and consumed by Tick: the local snapshot, when the ending was
        /// seen, and whether a client should wait for the host's snapshot.
        /// </summary>
        Snapshot _pendingLocal;
        bool _pending, _waitForHost;
        /// <summary>
        /// Starts far in the past so the first ending is never caught by the ten second guard.
        /// </summary>
        float _pendingAt, _lastEndAt = -999f;

        static readonly Color Gold = Hex("F5C451"), Tan = Hex("CBB396"), Dim = Hex("8C7B6A");
        static readonly Color SlotBg = Hex("1D1613"), SlotEdge = Hex("5A4636");
        static readonly Color RoastRed = Hex("E0704F"), Ink = Hex("0B0806");

        static readonly Color[] ConfettiColors =
        {
            Hex("F5C451"), Hex("E0704F"), Hex("5FC2B4"), Hex("F2EDE4"), Hex("9C7BD8"), Hex("7CC46A")
        };

        /// <summary>
        /// Field accessors that read the game's playerImage and portraits fields by name, used by
        /// FindPortrait.
        /// </summary>
        static readonly AccessTools.FieldRef<Portrait, RawImage> PortraitImage =
            AccessTools.FieldRefAccess<Portrait, RawImage>("playerImage");
        static readonly AccessTools.FieldRef<PortraitManager, Portrait[]> Portraits =
            AccessTools.FieldRefAccess<PortraitManager, Portrait[]>("portraits");

        internal bool Playing => _running != null;

        void Awake() => Instance = this;

        /// <summary>
        /// Only records a snapshot and arms _pending; Tick starts the show later.
        /// </summary>
        internal static void OnAdventureEnd(bool victory)
        {
            var show = Instance;
            if (show == null || !Plugin.Enabled.Value) return;
            // Endings less than 10 unscaled seconds after the last accepted one are dropped.
            if (Time.unscaledTime - show._lastEndAt < 10f) return; // one show per ending
            show._lastEndAt = Time.unscaledTime;

            var snap = RunStats.BuildLocal();
            RunStats.Log(snap, victory ? "Adventure won" : "Adventure over");

            // The host shares its stats; clients wait for them.
            if (Heroes.IsServer) AwardSync.Share(snap);

            // The stats are read now; the show itself starts a beat later.
            show._pendingLocal = snap;
            show._pending = true;
            show._pendingAt = Time.unscaledTime;
            // A client in a multiplayer session waits for the host's snapshot; the host and a
            // single player use their own.
            show._waitForHost = !Heroes.IsServer && AwardSync.InMultiplayer;
        }

        internal void Preview()
        {
            // The preview key toggles: pressing it during a show stops that show instead of
            // starting another.
            if (Playing) { Abort("preview key pressed again"); return; }

            var snap = RunStats.BuildLocal();
            // With nothing tracked the preview falls back to RunStats.BuildDemo, whose "demo"
            // source makes Run show a made-up-numbers notice.
            if (snap.Heroes.Count == 0 || RunStats.IsEmpty(snap))
                snap = RunStats.BuildDemo();
            RunStats.Log(snap, "Preview");
            Play(snap, preview: true);
        }

        internal void Abort(string why)
        {
            // Clearing _pending first means an abort also cancels a show that is armed but not yet
            // started.
            _pending = false;
            if (!Playing) return;
            StopCoroutine(_running);
            _running = null;
            ShowAudio.Instance?.StopAll();
            // Tweens are dropped rather than finished, so elements stay where they were; the next
            // show's Run and ResetSlots set them again.
            _tweens.Clear();
            ClearConfetti();
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            Plugin.ModLog.LogInfo("Awards show stopped (" + why + ").");
        }

        // Errors are reported, never thrown into the game's loop.
        void Update()
        {
            try { Tick(); }
            catch (Exception e) { Tracker.Fail("AwardShow", e); }
        }

        void Tick()
        {
            float now = Time.unscaledTime;
            // The show starts no sooner than 1.2 unscaled seconds after the ending. Example on a
            // client: host stats present at 3 s start it then; if none arrive it starts with the
            // local snapshot, and a warning, once 6 s have passed.
            if (_pending && now - _pendingAt >= 1.2f)
            {
                var host = _waitForHost ? AwardSync.Received(60f) : null;
                if (!_waitForHost || host != null || now - _pendingAt >= 6f)
                {
                    _pending = false;
                    // Host stats take precedence over the local snapshot whenever they arrived.
                    var snap = host ?? _pendingLocal;
                    if (_waitForHost && host == null)
                        Plugin.ModLog.LogWarning("No stats from the host (host without Run Awards?): showing what this PC saw.");
                    if (host != null) { RunStats.ResolveNames(host); RunStats.Log(host, "Host's final stats"); }
                    // back to back endings: the last one wins
                    if (Playing) Abort("the adventure ended");
                    Play(snap, preview: false);
                }
            }

            // Nothing below runs between shows, so _clock only advances while one is playing.
            if (!Playing) return;
            // Example: at Speed 2 each real second adds two show seconds, so every tween, Wait and
            // drumroll runs twice as fast; WaitRaw alone ignores this.
            _clock += Time.unscaledDeltaTime * Plugin.Speed.Value;

            // Click anywhere advances; so does Space/Enter.
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.KeypadEnter))
                _advance = true;

            RunTweens();
            // Confetti moves on unscaled real time, not show time, so Speed does not change its
            // flight.
            UpdateConfetti(Time.unscaledDeltaTime);
            // The ray image turns 6 degrees clockwise per show second.
            if (_rays != null) _rays.localEulerAngles = new Vector3(0f, 0f, -_clock * 6f);
        }

        // ---------------------------------------------------------------
        // Show
        // ---------------------------------------------------------------
        void Play(Snapshot snap, bool preview)
        {
            // Awards.Pick also yields the MVP; a null MVP stops here, before anything is built or
            // shown.
            var awards = Awards.Pick(snap, out var mvp);
            if (mvp == null) { Plugin.ModLog.LogInfo("No heroes to give awards to."); return; }
            Awards.Log(awards, mvp, snap.Seed);

            // The canvas is built lazily on the first show and then reused.
            if (_canvas == null) Build();
            SetUpSlots(snap);
            _running = StartCoroutine(Run(snap, awards, mvp, preview));
        }

        IEnumerator Run(Snapshot snap, List<AwardResult> awards, AwardResult mvp, bool preview)
        {
            // Both flags are reset so a click or skip left over from an earlier show does not
            // carry into this one.
            _advance = _skipAll = false;
            _clock = 0f;
            _canvas.gameObject.SetActive(true);
            // Starts invisible; the first tween fades the overlay in over 0.35 show seconds.
            _group.alpha = 0f;

            _header.text = preview ? "Awards Preview" : snap.Roguelike ? "Run Awards" : "Adventure Awards";
            _counter.text = snap.Source == "demo" ? "Made-up numbers: nothing tracked yet" : "";
            _title.text = _blurb.text = _value.text = "";
            _footer.text = "Click or Space: next";
            Animate(0.35f, k => _group.alpha = k);

            var headerRt = _header.rectTransform;
            // The header drops from y 700 to its rest at 430, BackOut carrying it briefly past 430
            // before it settles.
            Animate(0.6f, k => headerRt.anchoredPosition = new Vector2(0f, Mathf.LerpUnclamped(700f, 430f, BackOut(k))));

            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                s.Rt.localScale = Vector3.zero;
                // Staggered pop-in: slot 0 starts at 0.25 s and slot 3 at 0.49 s, each scaling up
                // from zero over 0.4 s with an overshoot.
                float delay = 0.25f + i * 0.08f;
                Animate(0.4f, k => s.Rt.localScale = Vector3.one * BackOut(k), delay);
            }
            // Not skippable, so a click during the intro is consumed without cutting it short.
            yield return Wait(1.2f, skippable: false);

            // The award loop, the MVP and the final hold each check _skipAll; once it is set they
            // are all passed over straight to the fade-out.
            for (int i = 0; i < awards.Count && !_skipAll; i++)
                yield return PlayAward(awards[i], i, awards.Count);

            // The MVP comes last, as the finale.
            if (!_skipAll)
                yield return PlayMvp(mvp);

            if (!_skipAll)
            {
                _footer.text = "Click or Space to continue";
                // Holds the finished show for up to 12 show seconds or until a click.
                yield return Wait(12f);
            }

            _footer.text = "";
            // Fades from whatever alpha the overlay has, which may be below 1 if skip-all was hit
            // during the fade-in.
            float from = _group.alpha;
            Animate(0.4f, k => _group.alpha = Mathf.Lerp(from, 0f, k));
            // Real seconds, so neither Speed nor clicks nor skip-all shorten it.
            yield return WaitRaw(0.4f);

            // The same teardown as Abort, without the log line.
            ShowAudio.Instance?.StopAll();
            ClearConfetti();
            _tweens.Clear();
            _canvas.gameObject.SetActive(false);
            _running = null;
        }

        IEnumerator PlayAward(AwardResult r, int index, int count)
        {
            // Roast awards use red, shake their winners and get no crown star; other kinds use
            // gold and confetti.
            bool roast = r.Def.Kind == AwardKind.Roast;
            // Every award starts from a clean row: home positions, normal scale, full opacity, no
            // glow or crown.
            ResetSlots(alpha: 1f);
            _counter.text = string.Format("Award {0} of {1}", index + 1, count);
            _title.text = r.Def.Title;
            _title.color = roast ? RoastRed : Gold;
            _blurb.text = r.Def.Blurb;
            _value.text = "";

            SlideTitleIn();
            yield return Wait(0.45f, skippable: false);

            // Winner slots are those whose stats appear in the result's winner list, kept in row
            // order.
            var winners = _slots.Where(s => r.Winners.Contains(s.Stats)).ToList();
            // The drumroll takes 1.9 show seconds with several heroes and 0.8 with one.
            yield return Drumroll(winners, _slots.Count > 1 ? 1.9f : 0.8f);
            // A skip during the drumroll ends the award before any reveal sound or effect.
            if (_skipAll) yield break;

            ShowAudio.Instance?.Reveal(r.Def.Kind);
            RevealValue(r.ValueText);
            // Non-winners fade to 35 percent; winners grow to 1.18 with a glow, and non-roast
            // winners also get a crown star and a row star.
            foreach (var s in _slots)
            {
                if (winners.Contains(s))
                    Crown(s, roast ? RoastRed : Gold, 1.18f, star: !roast);
                else
                    Fade(s, 0.35f);
            }
            if (roast)
                foreach (var s in winners) Shake(s);
            else
                foreach (var s in winners) Burst(s.Rt, 45);

            // The result stays up for 2.6 show seconds unless a click ends it early, then the
            // title block fades over 0.25.
            yield return Wait(2.6f);
            Animate(0.25f, k => SetTitleAlpha(1f - k));
            yield return WaitRaw(0.25f);
        }

        IEnumerator PlayMvp(AwardResult mvp)
        {
            ResetSlots(alpha: 1f);
            _counter.text = "";
            _title.text = mvp.Def.Title;
            _title.color = Gold;
            _blurb.text = "And the final award goes to...";
            _value.text = "";
            SlideTitleIn();
            yield return Wait(0.6f, skippable: false);

            // The first slot whose stats the MVP result lists is the single winner.
            var winner = _slots.First(s => mvp.Winners.Contains(s.Stats));
            // Longer than a normal award's drumroll: 2.6 show seconds with several heroes, 1.2
            // with one.
            yield return Drumroll(new List<Slot> { winner }, _slots.Count > 1 ? 2.6f : 1.2f);
            if (_skipAll) yield break;

            ShowAudio.Instance?.Reveal(AwardKind.Mvp);
            // The lead-in line is replaced by the award's own blurb only at the reveal.
            _blurb.text = mvp.Def.Blurb;
            RevealValue(mvp.ValueText);
            foreach (var s in _slots)
            {
                // Everyone else fades out fully, leaving the winner alone on screen.
                if (s != winner) { Fade(s, 0f); continue; }
                var from = s.Rt.anchoredPosition;
                // The winner glides from its row place to the row's centre, 60 units down, with an
                // overshoot.
                var to = new Vector2(0f, -60f);
                Animate(0.6f, k => s.Rt.anchoredPosition = Vector2.LerpUnclamped(from, to, BackOut(k)));
                Crown(s, Gold, 1.35f, star: true);
            }
            // 80 pieces now plus the two 60-piece timers below; the pool cap of 300 limits how
            // many actually fly.
            Burst(winner.Rt, 80);
            // These zero-length tweens act as timers. Each fires one extra burst, on its final
            // Apply, 0.45 s and 0.9 s later in show time.
            Animate(0.01f, k => { if (k >= 1f) Burst(winner.Rt, 60); }, 0.45f);
            Animate(0.01f, k => { if (k >= 1f) Burst(winner.Rt, 60); }, 0.9f);
            // This non-skippable 1.5 show-second wait outlasts both timed bursts, so both fire
            // before Run moves on to the final hold.
            yield return Wait(1.5f, skippable: false);
        }

        // The highlight hops between heroes, slowing down, and lands on the
        // winner. A click lands it at once.
        IEnumerator Drumroll(List<Slot> winners, float seconds)
        {
            ShowAudio.Instance?.StartRoll();
            // With no winners the highlight lands on the first slot.
            var target = winners.Count > 0 ? winners[0] : _slots[0];
            // A lone hero has nothing to hop between, so it is lit at once and the wait may be
            // skipped with a click.
            if (_slots.Count == 1)
            {
                Highlight(target);
                yield return Wait(seconds);
                yield break;
            }

            // Steps grow from 60ms to 340ms until they fill the given time.
            var intervals = new List<float>();
            float total = 0f;
            while (total < seconds)
            {
                // The step length follows the square of the fraction of time used. Example for 1.9
                // s: the first step is 0.06; at 0.95 s used, k is 0.5 and the step is 0.06 + 0.28
                // × 0.25 = 0.13. The last step may run past the given time.
                float k = Mathf.Clamp01(total / seconds);
                float step = Mathf.Lerp(0.06f, 0.34f, k * k);
                intervals.Add(step);
                total += step;
            }
            // The sequence is filled backwards from the target, so the last lit slot is always the
            // winner and no slot is lit twice in a row.
            var lit = new int[intervals.Count];
            // Seeded from the tick count, so the hops differ from run to run.
            var rng = new System.Random(Environment.TickCount);
            int at = _slots.IndexOf(target);
            for (int i = lit.Length - 1; i >= 0; i--)
            {
                lit[i] = at;
                int next;
                // The single-slot branch above returns first, because with one slot no different
                // index exists and this loop would not end.
                do { next = rng.Next(_slots.Count); } while (next == at);
                at = next;
            }
            for (int i = 0; i < lit.Length; i++)
            {
                Highlight(_slots[lit[i]]);
                // Each hop lasts its interval in show time, so Speed shortens the drumroll too.
                float until = _clock + intervals[i];
                while (_clock < until)
                {
                    if (_skipAll) yield break;
                    // A click jumps straight to the winner and is consumed; the caller then
                    // reveals at once.
                    if (_advance) { _advance = false; Highlight(target); yield break; }
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Undoes Highlight, Crown, Fade and Shake; row stars are kept, as they count awards across
        /// the whole show.
        /// </summary>
        void ResetSlots(float alpha)
        {
            foreach (var s in _slots)
            {
                s.Rt.localScale = Vector3.one;
                s.Rt.anchoredPosition = new Vector2(s.HomeX, 0f);
                s.Group.alpha = alpha;
                s.Edge.color = SlotEdge;
                s.Glow.gameObject.SetActive(false);
                s.Star.gameObject.SetActive(false);
                s.Name.color = Tan;
            }
        }

        // Lights one slot, dims the rest.
        void Highlight(Slot on)
        {
            foreach (var s in _slots)
            {
                bool lit = s == on;
                s.Edge.color = lit ? Tan : SlotEdge;
                // The lit slot grows to 1.07; the others return to normal size.
                s.Rt.localScale = Vector3.one * (lit ? 1.07f : 1f);
                s.Name.color = lit ? Color.white : Tan;
            }
        }

        void Crown(Slot s, Color color, float scale, bool star)
        {
            // Colours apply at once; only the slot and glow scales animate.
            s.Edge.color = color;
            s.Name.color = Color.white;
            s.Glow.color = color;
            s.Glow.gameObject.SetActive(true);
            // Starts from the current scale, often 1.07 from the drumroll's last Highlight, and
            // springs to the given scale with ElasticOut.
            float from = s.Rt.localScale.x;
            Animate(0.55f, k => s.Rt.localScale = Vector3.one * Mathf.LerpUnclamped(from, scale, ElasticOut(k)));
            Animate(0.4f, k => s.Glow.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1f, k));
            if (!star) return;
            s.Star.color = color;
            s.Star.gameObject.SetActive(true);
            Animate(0.5f, k => s.Star.rectTransform.localScale = Vector3.one * BackOut(k));
            // Each crown with a star also leaves a lasting small star in the slot's row.
            AddRowStar(s);
        }

        void Fade(Slot s, float to)
        {
            // Starts from the current alpha so a fade begun mid-fade does not jump.
            float from = s.Group.alpha;
            Animate(0.3f, k => s.Group.alpha = Mathf.Lerp(from, to, k));
        }

        // Fourteen units, damped sine.
        void Shake(Slot s)
        {
            Animate(0.6f, k =>
            {
                // Example: at k 0.5 the swing is at most 7 units; the slot moves only sideways
                // from its home position and ends on it.
                float mag = 14f * (1f - k);
                s.Rt.anchoredPosition = new Vector2(s.HomeX + Mathf.Sin(k * 40f) * mag, 0f);
            }, 0.15f);
        }

        // Each award won adds a small star under the hero, the row kept centered.
        void AddRowStar(Slot s)
        {
            var img = NewImage("RowStar", s.StarRow, ShowArt.Star, Gold);
            img.rectTransform.sizeDelta = new Vector2(22f, 22f);
            s.Stars++;
            // Re-centres every star after adding one. Example: with three stars the x positions
            // are -24, 0 and 24.
            int n = s.StarRow.childCount;
            for (int i = 0; i < n; i++)
                ((RectTransform)s.StarRow.GetChild(i)).anchoredPosition = new Vector2((i - (n - 1) / 2f) * 24f, 0f);
            img.rectTransform.localScale = Vector3.zero;
            // Pops in after a 0.25 show-second delay, once the crown star has begun.
            Animate(0.35f, k => img.rectTransform.localScale = Vector3.one * BackOut(k), 0.25f);
        }

        void SlideTitleIn()
        {
            SetTitleAlpha(0f);
            Animate(0.35f, k =>
            {
                // The block slides in from 320 units right to the centre, at a fixed height of
                // 190, while fading in.
                _titleBlock.anchoredPosition = new Vector2(Mathf.Lerp(320f, 0f, CubicOut(k)), 190f);
                SetTitleAlpha(k);
            });
        }

        void SetTitleAlpha(float a)
        {
            // Only alpha changes, so each text keeps the colour set for the current award.
            foreach (var t in new[] { _title, _blurb, _value })
            {
                var c = t.color;
                c.a = a;
                t.color = c;
            }
        }

        // Shrinks in from 1.6x.
        void RevealValue(string text)
        {
            _value.text = text;
            var c = _value.color;
            c.a = 1f;
            // Alpha is forced to 1 so the value shows even if the title block's fade left it
            // lower.
            _value.color = c;
            Animate(0.35f, k => _value.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.6f, 1f, CubicOut(k)));
        }

        void Burst(RectTransform from, int count)
        {
            // Confetti starts 60 units above the slot's centre, converted into the confetti root's
            // space so the row's scale and position do not matter.
            var origin = (Vector2)_confettiRoot.InverseTransformPoint(from.position) + new Vector2(0f, 60f);
            // Adding count to the seed gives bursts of different sizes in the same tick different
            // patterns.
            var rng = new System.Random(Environment.TickCount + count);
            for (int i = 0; i < count; i++)
            {
                // An idle piece is reused first; a new one is created only when none is idle.
                var c = _confetti.FirstOrDefault(x => x.Life <= 0f);
                if (c == null)
                {
                    // Once 300 pieces exist and all are flying, the rest of the burst is dropped.
                    if (_confetti.Count >= 300) break; // cap on pooled pieces
                    var img = NewImage("Confetto", _confettiRoot, ShowArt.Square, Color.white);
                    c = new Confetto { Img = img, Rt = img.rectTransform };
                    _confetti.Add(c);
                }
                // Angles from 25 to 155 degrees give an upward fan, with speeds of 500 to 1150
                // units per second.
                float angle = Mathf.Lerp(25f, 155f, (float)rng.NextDouble()) * Mathf.Deg2Rad;
                float speed = Mathf.Lerp(500f, 1150f, (float)rng.NextDouble());
                c.Vel = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed;
                c.Spin = Mathf.Lerp(-720f, 720f, (float)rng.NextDouble());
                // Each piece lives 1.6 to 2.6 seconds.
                c.MaxLife = c.Life = Mathf.Lerp(1.6f, 2.6f, (float)rng.NextDouble());
                c.Img.color = ConfettiColors[rng.Next(ConfettiColors.Length)];
                c.Rt.sizeDelta = new Vector2(Mathf.Lerp(8f, 16f, (float)rng.NextDouble()), Mathf.Lerp(5f, 9f, (float)rng.NextDouble()));
                c.Rt.anchoredPosition = origin;
                c.Rt.localEulerAngles = new Vector3(0f, 0f, rng.Next(360));
                c.Img.gameObject.SetActive(true);
            }
        }

        void UpdateConfetti(float dt)
        {
            foreach (var c in _confetti)
            {
                if (c.Life <= 0f) continue;
                c.Life -= dt;
                // A piece that runs out is hidden and becomes idle for the next burst.
                if (c.Life <= 0f) { c.Img.gameObject.SetActive(false); continue; }
                // Gravity of 1400 units per second squared, then drag removing 1.2 × dt of the
                // velocity each frame.
                c.Vel.y -= 1400f * dt;
                c.Vel *= 1f - 1.2f * dt;
                c.Rt.anchoredPosition += c.Vel * dt;
                c.Rt.localEulerAngles += new Vector3(0f, 0f, c.Spin * dt);
                var col = c.Img.color;
                // Fades over the last half second of life. Example: with 0.25 s left the alpha is
                // 0.5.
                col.a = Mathf.Clamp01(c.Life / 0.5f);
                c.Img.color = col;
            }
        }

        void ClearConfetti()
        {
            foreach (var c in _confetti)
            {
                // Marking every piece idle lets the next burst reuse them.
                c.Life = 0f;
                if (c.Img != null) c.Img.gameObject.SetActive(false);
            }
        }

        // Counts show time, which the Speed setting scales.
        IEnumerator Wait(float seconds, bool skippable = true)
        {
            // _advance is consumed even in a non-skippable wait, so a click there is used up
            // rather than ending the next wait.
            float until = _clock + seconds;
            while (_clock < until && !_skipAll)
            {
                if (_advance) { _advance = false; if (skippable) yield break; }
                yield return null;
            }
        }

        IEnumerator WaitRaw(float seconds)
        {
            // Measured in unscaled real time, independent of Speed, _advance and _skipAll.
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until) yield return null;
        }

        void Animate(float duration, Action<float> apply, float delay = 0f)
        {
            // Start is on the show clock; Duration has a floor of 0.001 so RunTweens never divides
            // by zero.
            _tweens.Add(new Tween { Start = _clock + delay, Duration = Mathf.Max(0.001f, duration), Apply = apply });
        }

        void RunTweens()
        {
            // Walking backwards lets finished tweens be removed in place; tweens added during an
            // Apply land past the current index and first run next frame.
            for (int i = _tweens.Count - 1; i >= 0; i--)
            {
                var t = _tweens[i];
                // Delayed tweens wait, untouched, until the clock reaches their start.
                if (_clock < t.Start) continue;
                float k = Mathf.Clamp01((_clock - t.Start) / t.Duration);
                t.Apply(k);
                // The final Apply always receives exactly 1, so each tween ends on its target
                // value before it is removed.
                if (k >= 1f) _tweens.RemoveAt(i);
            }
        }

        /// <summary>
        /// Example: k 0.5 gives 0.875, so most of the motion happens early.
        /// </summary>
        static float CubicOut(float k) => 1f - Mathf.Pow(1f - k, 3f);

        // One overshoot past the end, settling.
        static float BackOut(float k)
        {
            const float s = 1.70158f;
            // Gives 0 at k 0 and 1 at k 1, rising above 1 in between.
            return 1f + (s + 1f) * Mathf.Pow(k - 1f, 3f) + s * Mathf.Pow(k - 1f, 2f);
        }

        // Swings past the end, decaying.
        static float ElasticOut(float k)
        {
            // The ends are pinned to exactly 0 and 1.
            if (k <= 0f) return 0f;
            if (k >= 1f) return 1f;
            return Mathf.Pow(2f, -10f * k) * Mathf.Sin((k * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
        }

        // ---------------------------------------------------------------
        // Build
        // ---------------------------------------------------------------
        void Build()
        {
            // Fonts are looked up before any text is created, as NewText applies them on creation.
            FindFonts();

            var go = new GameObject("RunAwardsCanvas", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sort order of 1100 draws it over overlay canvases with lower orders.
            _canvas.sortingOrder = 1100;

            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Everything is laid out for 1920 by 1080; a match of 0.5 blends width and height
            // scaling, so coordinates below are in those reference units.
            scaler.matchWidthOrHeight = 0.5f;

            go.AddComponent<GraphicRaycaster>();
            _group = go.AddComponent<CanvasGroup>();

            var backdrop = NewImage("Backdrop", go.transform, null, Ink);
            Stretch(backdrop.rectTransform);
            // The backdrop spans the screen and takes raycasts, so a click anywhere on it sets
            // _advance.
            backdrop.raycastTarget = true;
            backdrop.gameObject.AddComponent<ShowClick>().OnClick = () => _advance = true;

            // Gold at 2.5 percent opacity, a faint rotating glow behind everything else.
            var rays = NewImage("Rays", go.transform, ShowArt.Rays, new Color(Gold.r, Gold.g, Gold.b, 0.025f));
            _rays = rays.rectTransform;
            _rays.sizeDelta = new Vector2(1500f, 1500f);
            _rays.anchoredPosition = new Vector2(0f, 40f);

            _header = NewText("Header", go.transform, _titleFont, 46f, new Vector2(0f, 430f), new Vector2(1200f, 70f));
            _header.color = Gold;
            _header.characterSpacing = 8f;
            _header.fontStyle = FontStyles.UpperCase;
            _counter = NewText("Counter", go.transform, _bodyFont, 22f, new Vector2(0f, 378f), new Vector2(900f, 30f));
            _counter.color = Dim;

            // A plain container, so SlideTitleIn can move title, blurb and value together.
            _titleBlock = new GameObject("Title", typeof(RectTransform)).GetComponent<RectTransform>();
            _titleBlock.SetParent(go.transform, false);
            _titleBlock.anchoredPosition = new Vector2(0f, 190f);
            _title = NewText("AwardTitle", _titleBlock, _titleFont, 76f, new Vector2(0f, 40f), new Vector2(1600f, 100f));
            _title.color = Gold;
            _title.outlineWidth = 0.18f;
            _title.outlineColor = new Color32(0, 0, 0, 255);
            _blurb = NewText("Blurb", _titleBlock, _bodyFont, 30f, new Vector2(0f, -28f), new Vector2(1400f, 44f));
            _blurb.color = Tan;
            _value = NewText("Value", _titleBlock, _bodyFont, 38f, new Vector2(0f, -88f), new Vector2(1400f, 52f));
            _value.color = Color.white;

            // Slots are parented here; SetUpSlots scales this node to fit large parties.
            _row = new GameObject("Heroes", typeof(RectTransform)).GetComponent<RectTransform>();
            _row.SetParent(go.transform, false);
            _row.anchoredPosition = new Vector2(0f, -170f);

            _footer = NewText("Footer", go.transform, _bodyFont, 20f, new Vector2(0f, -490f), new Vector2(900f, 30f));
            _footer.color = Dim;

            var skip = NewText("SkipAll", go.transform, _bodyFont, 22f, Vector2.zero, new Vector2(200f, 40f));
            // Anchored to the top-right corner, 40 units in and 30 down.
            skip.rectTransform.anchorMin = skip.rectTransform.anchorMax = skip.rectTransform.pivot = new Vector2(1f, 1f);
            skip.rectTransform.anchoredPosition = new Vector2(-40f, -30f);
            skip.alignment = TextAlignmentOptions.Right;
            skip.text = "Skip all >>";
            skip.color = Tan;
            skip.raycastTarget = true;
            // Clicking this label sets _skipAll; Wait and Drumroll see it on their next resume.
            skip.gameObject.AddComponent<ShowClick>().OnClick = () => _skipAll = true;

            // Created last so confetti draws over every other element.
            _confettiRoot = new GameObject("Confetti", typeof(RectTransform)).GetComponent<RectTransform>();
            _confettiRoot.SetParent(go.transform, false);

            // Kept inactive until Run turns it on.
            go.SetActive(false);
        }

        void SetUpSlots(Snapshot snap)
        {
            // The previous show's slots are destroyed, their row stars with them.
            foreach (var s in _slots) Destroy(s.Rt.gameObject);
            _slots.Clear();

            var party = Heroes.Party();
            var by = new Dictionary<string, Character>();
            // Party members are keyed by Heroes.Key so stats can be matched to live characters; a
            // later duplicate key replaces an earlier one.
            foreach (var c in party) by[Heroes.Key(c)] = c;
            var root = Heroes.Root;
            // Player labels are shown only in a networked game, not when playing as single player.
            bool mp = root != null && NetworkingManager.Instance != null && !NetworkingManager.Instance.IsPlayingAsSinglePlayer;

            int n = snap.Heroes.Count;
            float total = n * SlotW + (n - 1) * SlotGap;
            for (int i = 0; i < n; i++)
            {
                var stats = snap.Heroes[i];
                // A matched live character renames the stats entry; an unmatched hero keeps the
                // snapshot name and gets no character, so BuildSlot uses its fallbacks.
                if (by.TryGetValue(stats.Key, out var c)) stats.Name = Heroes.SafeName(c);
                var s = BuildSlot(stats, c, root, mp);
                // Slots are centred on the row. Example with three heroes: total width is 3 × 180
                // + 2 × 28 = 596, so homes are at -208, 0 and 208.
                s.HomeX = -total / 2f + SlotW / 2f + i * (SlotW + SlotGap);
                s.Rt.anchoredPosition = new Vector2(s.HomeX, 0f);
                _slots.Add(s);
            }
            // more than six heroes: shrink the row to fit.
            _row.localScale = Vector3.one * (n > 6 ? 6f / n : 1f);
        }

        Slot BuildSlot(HeroStats stats, Character c, Root root, bool mp)
        {
            var go = new GameObject("Hero " + stats.Name, typeof(RectTransform));
            go.transform.SetParent(_row, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(SlotW, SlotH);

            var s = new Slot { Stats = stats, Rt = rt, Group = go.AddComponent<CanvasGroup>() };

            // Glow is added first so the panel, frame and portrait draw over it.
            s.Glow = NewImage("Glow", rt, ShowArt.Glow, Gold);
            s.Glow.rectTransform.sizeDelta = new Vector2(420f, 420f);
            s.Glow.gameObject.SetActive(false);

            var panel = NewImage("Panel", rt, ShowArt.Panel, SlotBg);
            panel.type = Image.Type.Sliced;
            panel.rectTransform.sizeDelta = new Vector2(SlotW, SlotH);
            s.Edge = NewImage("Edge", rt, ShowArt.Frame, SlotEdge);
            s.Edge.type = Image.Type.Sliced;
            s.Edge.rectTransform.sizeDelta = new Vector2(SlotW, SlotH);

            Color color = Tan;
            string who = null;
            if (c != null && root != null)
            {
                // Any failure reading the colour or name is reported and leaves Tan and no player
                // label.
                try
                {
                    // The player's controller colour lightened 30 percent toward white and made
                    // fully opaque; it tints the initial disc and the player label.
                    color = Color.Lerp(root.GetPlayerControllerColor(c.OwnerID, c.ControllerPlayerId), Color.white, 0.3f);
                    color.a = 1f;
                    // The connection label appears only in multiplayer and only for an owner found
                    // in the connection dictionary.
                    if (mp && root.ConnectionNameDict.TryGetValue(c.OwnerID, out _))
                        who = root.ConnectionNameDictFiltered(c.OwnerID);
                }
                catch (Exception e) { Tracker.Fail("player color", e); }
            }

            var portrait = FindPortrait(c, out var uv);
            if (portrait != null)
            {
                var img = new GameObject("Portrait", typeof(RectTransform)).AddComponent<RawImage>();
                img.transform.SetParent(rt, false);
                img.texture = portrait;
                // The game's portrait may show only part of its texture, so its uv rect is copied.
                img.uvRect = uv;
                img.raycastTarget = false;
                img.rectTransform.sizeDelta = new Vector2(PortraitSize, PortraitSize);
                img.rectTransform.anchoredPosition = new Vector2(0f, 30f);
            }
            else
            {
                // No portrait: the player's color as a disc with the hero's
                // initial.
                var disc = NewImage("Disc", rt, ShowArt.Disc, color);
                disc.rectTransform.sizeDelta = new Vector2(120f, 120f);
                disc.rectTransform.anchoredPosition = new Vector2(0f, 30f);
                var initial = NewText("Initial", disc.rectTransform, _titleFont, 64f, Vector2.zero, new Vector2(120f, 120f));
                // The disc shows the name's first character upper-cased, or "?" when the name is
                // empty.
                initial.text = string.IsNullOrEmpty(stats.Name) ? "?" : stats.Name.Substring(0, 1).ToUpperInvariant();
                initial.color = Ink;
            }

            s.Name = NewText("Name", rt, _bodyFont, 22f, new Vector2(0f, -70f), new Vector2(220f, 30f));
            s.Name.text = stats.Name;
            s.Name.color = Tan;
            if (who != null)
            {
                var p = NewText("Player", rt, _bodyFont, 16f, new Vector2(0f, -95f), new Vector2(220f, 24f));
                p.text = who;
                p.color = color;
            }

            // Row of small stars, one per award won.
            s.StarRow = new GameObject("Stars", typeof(RectTransform)).GetComponent<RectTransform>();
            s.StarRow.SetParent(rt, false);
            s.StarRow.anchoredPosition = new Vector2(0f, -138f);

            // The crown over a winner's head, hidden until someone wins it.
            s.Star = NewImage("Star", rt, ShowArt.Star, Gold);
            s.Star.rectTransform.sizeDelta = new Vector2(64f, 64f);
            // The crown sits 34 units above the slot's top edge, at y 152.
            s.Star.rectTransform.anchoredPosition = new Vector2(0f, SlotH / 2f + 34f);
            s.Star.gameObject.SetActive(false);

            return s;
        }

        // The game's own portrait texture for this hero, if one is shown.
        static Texture FindPortrait(Character c, out Rect uv)
        {
            // The default uv covers the whole texture.
            uv = new Rect(0f, 0f, 1f, 1f);
            if (c == null) return null;
            var pm = PortraitManager.Instance;
            var all = pm != null ? Portraits(pm) : null;
            if (all == null) return null;
            // Stops at the first portrait for this character; if that portrait has no image or
            // texture, no other is tried.
            foreach (var p in all)
            {
                if (p == null || p.Character != c) continue;
                var img = PortraitImage(p);
                if (img == null || img.texture == null) return null;
                uv = img.uvRect;
                return img.texture;
            }
            return null;
        }

        // The game's fonts by name, else any font in use, else TMP's default.
        void FindFonts()
        {
            // Every loaded font asset, including ones not in a scene.
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f => f != null).ToList();
            // An exact name match is preferred, then the first name containing the family word,
            // ignoring case.
            TMP_FontAsset Pick(string plain, string family)
                => fonts.FirstOrDefault(f => f.name == plain)
                   ?? fonts.FirstOrDefault(f => f.name.IndexOf(family, StringComparison.OrdinalIgnoreCase) >= 0);
            _titleFont = Pick("Title Font (Trajan Pro Regular) SDF", "Trajan");
            _bodyFont = Pick("Regular Font (Minion Pro Regular) SDF", "Minion");
            // Without the body font, it borrows the font of any live TextMeshPro text, then TMP's
            // default asset.
            if (_bodyFont == null)
            {
                var live = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.font != null);
                _bodyFont = live != null ? live.font : TMP_Settings.defaultFontAsset;
            }
            // The title falls back to the body font, so the title is null only when the body font
            // is.
            if (_titleFont == null) _titleFont = _bodyFont;
            Plugin.ModLog.LogInfo("Show fonts: title " + (_titleFont != null ? _titleFont.name : "none") + ", body " + (_bodyFont != null ? _bodyFont.name : "none"));
        }

        static Image NewImage(string name, Transform parent, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // New images ignore clicks unless a caller turns raycastTarget back on, as Build does
            // for the backdrop.
            img.raycastTarget = false;
            return img;
        }

        static TextMeshProUGUI NewText(string name, Transform parent, TMP_FontAsset font, float size, Vector2 pos, Vector2 box)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            // A null font leaves TMP's default in place.
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            // Text never wraps and may spill past its box.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.color = Tan;
            t.raycastTarget = false;
            t.rectTransform.anchoredPosition = pos;
            t.rectTransform.sizeDelta = box;
            return t;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        static Color Hex(string rgb)
        {
            // Adds the '#' that ColorUtility.TryParseHtmlString expects before the hex digits.
            ColorUtility.TryParseHtmlString("#" + rgb, out var c);
            return c;
        }

        /// <summary>
        /// Per-hero widget references plus HomeX, the slot's resting x in row space that ResetSlots
        /// and Shake return to.
        /// </summary>
        sealed class Slot
        {
            public HeroStats Stats;
            public RectTransform Rt, StarRow;
            public CanvasGroup Group;
            public Image Glow, Edge, Star;
            public TextMeshProUGUI Name;
            public float HomeX;
            public int Stars;
        }

        /// <summary>
        /// A pooled confetti piece; Vel is in units per second and Spin in degrees per second.
        /// </summary>
        sealed class Confetto
        {
            public RectTransform Rt;
            public Image Img;
            public Vector2 Vel;
            public float Spin, Life, MaxLife;
        }

        /// <summary>
        /// One animation: Apply receives progress from 0 to 1, measured on the show clock from
        /// Start over Duration.
        /// </summary>
        sealed class Tween
        {
            public float Start, Duration;
            public Action<float> Apply;
        }
    }
}
