// Stand-in for Naninovel's script commands (Naninovel runtime): the Command base with its alias
// attributes, command parameters, the execution context and async token, and the @stop command.
using System;
using UnityEngine;

namespace Naninovel
{
    /// <summary>A script command; the project's commands derive from it and are found by alias.</summary>
    public abstract class Command
    {
        /// <summary>Names a command (on the class) or a parameter (on a field; "" = nameless).</summary>
        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
        public sealed class AliasAttribute : Attribute
        {
            public AliasAttribute(string alias)
            {
                Alias = alias;
            }

            public string Alias { get; }
        }

        /// <summary>Marks a parameter the script line must assign.</summary>
        [AttributeUsage(AttributeTargets.Field)]
        public sealed class RequiredParameterAttribute : Attribute
        {
        }

        /// <summary>Where the command was played.</summary>
        public PlaybackSpot PlaybackSpot { get; internal set; }

        public abstract Awaitable Execute(ExecutionContext ctx);

        protected static bool Assigned(ICommandParameter parameter)
        {
            return parameter != null && parameter.HasValue;
        }

        protected void Warn(string message)
        {
            Debug.LogWarning($"{message} ({PlaybackSpot.ScriptPath}:{PlaybackSpot.LineIndex})");
        }
    }

    /// <summary>A script path and line index.</summary>
    public struct PlaybackSpot
    {
        public PlaybackSpot(string scriptPath, int lineIndex)
        {
            ScriptPath = scriptPath;
            LineIndex = lineIndex;
        }

        public string ScriptPath { get; }
        public int LineIndex { get; }
    }

    /// <summary>A command parameter that may or may not be assigned.</summary>
    public interface ICommandParameter
    {
        bool HasValue { get; }
    }

    /// <summary>Common part of the typed command parameters.</summary>
    public abstract class CommandParameter<T> : ICommandParameter
    {
        T value;

        public bool HasValue { get; private set; }

        public T Value
        {
            get { return value; }
            internal set { this.value = value; HasValue = true; }
        }

        public static implicit operator T(CommandParameter<T> parameter)
        {
            return parameter == null ? default : parameter.Value;
        }
    }

    /// <summary>A text parameter.</summary>
    public class StringParameter : CommandParameter<string>
    {
    }

    /// <summary>A whole-number parameter.</summary>
    public class IntegerParameter : CommandParameter<int>
    {
    }

    /// <summary>A true/false parameter.</summary>
    public class BooleanParameter : CommandParameter<bool>
    {
    }

    /// <summary>A decimal parameter.</summary>
    public class DecimalParameter : CommandParameter<float>
    {
    }

    /// <summary>What a command is executed with.</summary>
    public class ExecutionContext
    {
        public ExecutionContext(AsyncToken token, IScriptTrack track)
        {
            Token = token;
            Track = track;
        }

        public AsyncToken Token { get; }
        public IScriptTrack Track { get; }
    }

    /// <summary>Asks a running command to stop (Canceled) or to finish at once (Completed).</summary>
    public struct AsyncToken
    {
        readonly AsyncTokenSource source;

        internal AsyncToken(AsyncTokenSource source)
        {
            this.source = source;
        }

        public bool Canceled => source != null && source.Canceled;
        public bool Completed => source != null && source.Completed;
    }

    /// <summary>The flags behind the tokens of one played command.</summary>
    internal sealed class AsyncTokenSource
    {
        public bool Canceled;
        public bool Completed;
    }
}

namespace Naninovel.Commands
{
    /// <summary>@stop: stops the track that plays it.</summary>
    [Command.Alias("stop")]
    public class Stop : Command
    {
        public override Awaitable Execute(ExecutionContext ctx)
        {
            ctx.Track.Stop();
            return Async.Completed;
        }
    }
}
