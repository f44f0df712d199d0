using IxriVia.Core;
using Naninovel;
using UnityEngine;

namespace IxriVia.VN
{
    /// <summary>
    /// @trust <girlId> amount:<n> id:<stable_key> — apply ONE choice's trust delta FROM THE SCENE
    /// SCRIPT, through TrustChoices.Apply.
    /// </summary>
    [System.Serializable]
    [Command.Alias("trust")]
    public class Trust : Command
    {
        [Alias("")]
        public StringParameter Girl;

        [Alias("amount")]
        public IntegerParameter Amount;

        /// <summary>
        /// Stable key for this choice. When not given, the script path and line index are used.
        /// </summary>
        [Alias("id")]
        public StringParameter Id;

        public override async Awaitable Execute(ExecutionContext ctx)
        {
            if (ctx.Token.Canceled) return;

            string girl = Assigned(Girl) ? Girl.Value : null;
            // When amount: is omitted, the delta defaults to +1, not 0.
            int amount = Assigned(Amount) ? Amount.Value : 1;
            // The fallback key is built from the script path and line index, so inserting or
            // removing lines above this command changes it. Pass id: when the key must survive
            // script edits.
            string id = Assigned(Id) && !string.IsNullOrEmpty(Id.Value)
                ? Id.Value
                : $"{PlaybackSpot.ScriptPath}:{PlaybackSpot.LineIndex}";

            TrustChoices.Apply(girl, amount, id);

            await Async.Completed;
        }
    }
}
