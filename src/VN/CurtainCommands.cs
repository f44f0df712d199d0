/*
 * Defines two Naninovel script commands that pass their execution token to TimeskipCardController
 * and await the result: one opens a curtain, the other fades to black, by default over 2.
 */
using Naninovel;
using UnityEngine;

namespace IxriVia.VN
{
    [System.Serializable]
    [Naninovel.Command.Alias("curtainOpen")]
    public class CurtainOpen : Command
    {
        public override async Awaitable Execute(ExecutionContext ctx)
        {
            if (ctx.Token.Canceled) return;

            await TimeskipCardController.OpenCurtainAndWait(ctx.Token);
        }
    }

    [System.Serializable]
    [Naninovel.Command.Alias("blackFade")]
    public class BlackFade : Command
    {
        /// <summary>
        /// The empty alias makes this the nameless parameter, so a value right after the command
        /// name sets the duration.
        /// </summary>
        [Naninovel.Command.Alias("")]
        public DecimalParameter Duration;

        public override async Awaitable Execute(ExecutionContext ctx)
        {
            // Unlike curtainOpen, this also skips the fade when the token reports completion.
            if (ctx.Token.Canceled || ctx.Token.Completed) return;
            
            // Calls the controller directly for a full-screen pure black fade.
            await TimeskipCardController.BlackFadeAndWait(Assigned(Duration) ? Duration.Value : 2.0f, ctx.Token);
        }
    }
}
