using Naninovel;
using UnityEngine;
using EngineExecutionContext = Naninovel.ExecutionContext;

namespace IxriVia.VN
{
    /// <summary>
    /// @flicker play power:0.08
    ///  - id:none (default Chapter1; override it in other chapters)
    /// @flicker off        -> stop the flicker and restore the colour
    /// Runs only in VN mode; does nothing in menu/map mode.
    /// </summary>
    [System.Serializable]
    [Command.Alias("flicker")]
    public class Flicker : Command
    {
        [Command.Alias("")]
        public StringParameter Mode;
        [Command.Alias("id")]
        public StringParameter ActorId;
        [Command.Alias("power")]
        public DecimalParameter Power;

        public override async Awaitable Execute(EngineExecutionContext ctx)
        {
            // Only "off", in any letter case, stops the flicker. Any other mode, or none at all,
            // starts it.
            if (Assigned(Mode) && string.Equals(Mode.Value, "off", System.StringComparison.OrdinalIgnoreCase))
            {
                LightFlickerController.Stop();
            }
            else
            {
                // Chapter1 is the default actor and power 0.08 the default depth. The controller
                // clamps the power to 0..0.5.
                var id = Assigned(ActorId) ? ActorId.Value : "Chapter1";
                var power = Assigned(Power) ? Power.Value : 0.08f;
                LightFlickerController.Play(id, power);
            }
            // The command finishes after one frame while the controller keeps flickering on its
            // own.
            await Awaitable.NextFrameAsync();  // the command completes without holding the script
        }
    }
}
