using System;
using Naninovel;
using UnityEngine;
using UnityEngine.Video;
using EngineExecutionContext = Naninovel.ExecutionContext;

namespace IxriVia.VN
{
    /// <summary>
    /// Watch a full-screen CG video through to its end, then let the script continue. @cgWatch
    ///
    /// The clip is always the current video of the CGVideo background actor. Each continue
    /// input extends the clip by a full step, so the player always watches through what he
    /// just confirmed. The extension is forward-only (it only moves player.time forward and
    /// never closer than LandBeforeEnd to the clip's end), so rewinding is impossible.
    /// Completion of the clip = its own loopPointReached / time reaching length; the wait also
    /// ends when the player stalls or when the command is canceled or passed through.
    /// </summary>
    [Serializable]
    [Command.Alias("cgWatch")]
    public class CGWatch : Command
    {
        /// <summary>
        /// The clip is always taken from this background actor; the Variant parameter only filters
        /// by its appearance.
        /// </summary>
        private const string VideoActorId = CGVideoBackground.ActorId;
        // always leave this much visible clip behind after a click skip, so
        // the player sees the frame he actually reached
        private const double LandBeforeEnd = 0.5;
        // a CG that never STARTS must not hang the chapter
        private const float StartTimeout = 6f;
        // if the clip stops playing, stop waiting after this much real time,
        // so a stalled player can never deadlock the chapter
        private const float StallTimeout = 1.5f;

        [Command.Alias("")]
        public StringParameter Variant;
        public DecimalParameter Step;

        public override async Awaitable Execute(EngineExecutionContext ctx)
        {
            int clicks = 0;
            bool ended = false;
            // A canceled or passed-through command returns before the printer is hidden.
            if (ctx.Token.Canceled || CGBreak.ShouldPassThrough()) return;

            // the CG covers the screen; a box still carrying a lingering line
            // would flash in front of the clip, so hide it before the clip takes over.
            var printers = Engine.GetService<ITextPrinterManager>();
            if (printers != null)
            {
                var id = printers.Configuration.DefaultPrinterId;
                if (printers.ActorExists(id))
                    Async.Forget(printers.GetActor(id).ChangeVisibility(false, new Tween(0.3f, EasingType.Linear)));
            }
            var backgrounds = Engine.GetService<IBackgroundManager>();
            // With no CGVideo actor there is nothing to watch, so the command returns at once and
            // does not warn.
            if (backgrounds == null || !backgrounds.ActorExists(VideoActorId))
                return;
            var video = backgrounds.GetActor(VideoActorId) as CGVideoBackground;
            if (video == null)
                return;

            // The clip target is ALWAYS the CGVideo actor.
            // A Variant parameter steers which clip we accept: the actor's appearance must match it.
            var variant = Assigned(Variant) ? Variant.Value : null;
            VideoPlayer player = null;
            var deadline = Time.realtimeSinceStartup + StartTimeout;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (ctx.Token.Canceled || CGBreak.ShouldPassThrough()) return;
                // While a Variant is set and the appearance does not match it, the player counts
                // as absent, so polling continues until the right clip plays or StartTimeout runs
                // out.
                player = variant == null || video.Appearance == variant ? video.CurrentVideo : null;
                if (player && player.isPrepared && player.isPlaying)
                    break;
                await Async.NextFrame();
            }
            // A clip that never became prepared and playing within StartTimeout lands here and is
            // only warned about.
            if (!player || !player.isPrepared || !player.isPlaying)
            {
                Warn($"@cgWatch: '{(Assigned(Variant) ? Variant.Value : video.Appearance)}' is not playing, nothing to wait for.");
                return;
            }
            // Step is floored at 0.5 s, so Step 0.2 gives 0.5; without Step each press skips 5 s.
            var skipStep = Assigned(Step) ? Mathf.Max(0.5f, Step.Value) : 5f;

            void OnClick() => clicks++;
            VideoPlayer.EventHandler onEnd = _ => ended = true;
            clicks = 0;
            ended = false;
            string exit = "clip ended";
            var input = Engine.GetService<IInputManager>();
            var skip = input?.GetContinue();
            // Presses arrive through the continue input's OnStart and are only counted here; the
            // loop applies them on its next frame.
            if (skip != null) skip.OnStart += OnClick;
            player.loopPointReached += onEnd;
            try
            {
                // Length is read once. When it is 0, both end checks are off, and only
                // loopPointReached, a stall or cancellation ends the wait.
                var end = player.length;
                const double stopMargin = 0.05;
                float stall = 0f;
                while (player && !ended)
                {
                    if (ctx.Token.Canceled || CGBreak.ShouldPassThrough()) { exit = "canceled or skip"; break; }
                    // hit the end: stop watching so control returns cleanly to the script
                    if (end > 0 && player.time >= end - stopMargin)
                        { exit = "reached the end"; break; }
                    // Any number of presses between two frames adds up to a single step, because
                    // the counter is cleared before the jump.
                    if (clicks > 0)
                    {
                        clicks = 0;
                        // push the clip forward by one step, never backwards
                        var target = player.time + skipStep;
                        // but no click can jump past the point just before the end of the clip
                        if (end > 0 && target > end - LandBeforeEnd)
                            target = Math.Max(player.time, end - LandBeforeEnd);
                        player.time = target;
                    }
                    // Only continuous non-playing time counts. Any frame where the clip plays
                    // resets the stall clock, and it runs on unscaled time.
                    if (player.isPlaying)
                        stall = 0f;
                    else if ((stall += Time.unscaledDeltaTime) > StallTimeout)
                        { exit = "player stalled"; break; }
                    await Async.NextFrame();
                }
            }
            finally
            {
                if (skip != null) skip.OnStart -= OnClick;
                // The Unity null check covers a player destroyed during the wait, so the handler
                // is not removed from a dead object.
                if (player)
                    player.loopPointReached -= onEnd;
                Debug.Log($"[cgWatch] {(player ? player.name : "?")}: {exit} at {(player ? player.time : 0):F1}/{(player ? player.length : 0):F1} s");
            }
        }
    }
}
