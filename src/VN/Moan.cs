using Naninovel;
using UnityEngine;
using EngineExecutionContext = Naninovel.ExecutionContext;

namespace IxriVia.VN
{
    /// <summary>
    /// Looping vocalization: random numbered takes of the given prefix, one after another,
    /// while the script keeps playing. @moan prefix [volume:0.55] [fade:0.75]
    /// </summary>
    [System.Serializable]
    [Command.Alias("moan")]
    public class Moan : Command
    {
        [Command.Alias("")]
        [Command.RequiredParameter]
        public StringParameter Prefix;
        [Command.Alias("volume")]
        public DecimalParameter Volume;
        [Command.Alias("fade")]
        public DecimalParameter Fade;

        public override async Awaitable Execute(EngineExecutionContext ctx)
        {
            // When canceled, nothing starts, but the command still waits one frame.
            if (!ctx.Token.Canceled)
                MoanPlayer.Start(Prefix,
                    Assigned(Volume) ? Volume.Value : 0.55f,
                    Assigned(Fade) ? Fade.Value : 0.75f);
            await Awaitable.NextFrameAsync();  // the command finishes; the stream keeps playing
        }
    }

    /// <summary>Stops the running vocalization.</summary>
    [System.Serializable]
    [Command.Alias("stopMoan")]
    public class StopMoan : Command
    {
        [Command.Alias("fade")]
        public DecimalParameter Fade;

        public override async Awaitable Execute(EngineExecutionContext ctx)
        {
            // Stopping also clears the active prefix, so a later @moan with the same prefix starts
            // fresh.
            MoanPlayer.Stop(Assigned(Fade) ? Fade.Value : 0.75f);
            await Awaitable.NextFrameAsync();
        }
    }
}
