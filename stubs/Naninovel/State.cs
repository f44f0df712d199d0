// Stand-in for Naninovel's state manager and custom variables (Naninovel runtime): a rollback
// stack of game states (one pushed before each played line) and named script variables.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Naninovel
{
    /// <summary>Resets and rolls back the game state.</summary>
    public interface IStateManager
    {
        bool RollbackInProgress { get; }
        Awaitable ResetState();
        bool CanRollbackTo(Predicate<GameStateMap> predicate);
        Awaitable<bool> Rollback(Predicate<GameStateMap> predicate, bool resumePlayback);
    }

    /// <summary>The game state saved before a played line.</summary>
    public class GameStateMap
    {
        public bool PlayerRollbackAllowed;
        internal Dictionary<string, CustomVariableValue> Variables;
    }

    /// <summary>The state manager service.</summary>
    public class StateManager : IStateManager
    {
        readonly List<GameStateMap> states = new List<GameStateMap>();

        public bool RollbackInProgress { get; private set; }

        /// <summary>Saves the current state on the rollback stack.</summary>
        internal void PushState()
        {
            var variables = Engine.GetService<ICustomVariableManager>() as CustomVariableManager;
            states.Add(new GameStateMap { PlayerRollbackAllowed = true, Variables = variables?.Snapshot() });
        }

        /// <summary>Clears the rollback stack, unloads the played script, hides the printer and clears choices.</summary>
        public Awaitable ResetState()
        {
            states.Clear();
            (Engine.GetService<IScriptPlayer>() as ScriptPlayer)?.Reset();
            (Engine.GetService<ITextPrinterManager>() as TextPrinterManager)?.Reset();
            (Engine.GetService<IChoiceHandlerManager>() as ChoiceHandlerManager)?.Reset();
            return Async.Completed;
        }

        public bool CanRollbackTo(Predicate<GameStateMap> predicate)
        {
            return states.Exists(predicate);
        }

        /// <summary>
        /// Goes back to the latest state that matches: the track stops, the variables take the
        /// values saved in that state, and that state and the later ones leave the stack. The
        /// track stays stopped (resumePlayback is not used: no script lines are left to resume).
        /// </summary>
        public async Awaitable<bool> Rollback(Predicate<GameStateMap> predicate, bool resumePlayback)
        {
            int index = states.FindLastIndex(predicate);
            if (index < 0 || RollbackInProgress) return false;
            RollbackInProgress = true;
            try
            {
                var state = states[index];
                states.RemoveRange(index, states.Count - index);
                Engine.GetService<IScriptPlayer>()?.MainTrack.Stop();
                (Engine.GetService<ICustomVariableManager>() as CustomVariableManager)?.Restore(state.Variables);
                await Async.NextFrame();
            }
            finally
            {
                RollbackInProgress = false;
            }
            return true;
        }
    }

    /// <summary>Script variables.</summary>
    public interface ICustomVariableManager
    {
        bool VariableExists(string name);
        CustomVariableValue GetVariableValue(string name);

        // Host entry point (also for the game's own code): sets a variable as a script would.
        void SetVariableValue(string name, CustomVariableValue value);
    }

    /// <summary>Kinds of variable values.</summary>
    public enum CustomVariableValueType
    {
        String,
        Numeric
    }

    /// <summary>A variable value: text or a number.</summary>
    public struct CustomVariableValue
    {
        public CustomVariableValue(float number)
        {
            Type = CustomVariableValueType.Numeric;
            Number = number;
            String = null;
        }

        public CustomVariableValue(string text)
        {
            Type = CustomVariableValueType.String;
            Number = 0;
            String = text;
        }

        public CustomVariableValueType Type { get; }
        public float Number { get; }
        public string String { get; }
    }

    /// <summary>The custom variable service.</summary>
    public class CustomVariableManager : ICustomVariableManager
    {
        Dictionary<string, CustomVariableValue> values = new Dictionary<string, CustomVariableValue>(StringComparer.OrdinalIgnoreCase);

        public bool VariableExists(string name)
        {
            return name != null && values.ContainsKey(name);
        }

        public CustomVariableValue GetVariableValue(string name)
        {
            return VariableExists(name) ? values[name] : default;
        }

        public void SetVariableValue(string name, CustomVariableValue value)
        {
            values[name] = value;
        }

        internal Dictionary<string, CustomVariableValue> Snapshot()
        {
            return new Dictionary<string, CustomVariableValue>(values, StringComparer.OrdinalIgnoreCase);
        }

        internal void Restore(Dictionary<string, CustomVariableValue> snapshot)
        {
            if (snapshot != null) values = new Dictionary<string, CustomVariableValue>(snapshot, StringComparer.OrdinalIgnoreCase);
        }
    }
}
