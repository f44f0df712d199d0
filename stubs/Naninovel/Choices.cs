// Stand-in for Naninovel's choice handlers (Naninovel runtime): the generic actor manager
// interface the project casts to, the choice handler manager and a button-list handler shown by a
// ChoiceHandlerPanel. A host entry point adds a choice the way a script's choice line would.
using System;
using System.Collections.Generic;
using Naninovel.UI;
using UnityEngine;

namespace Naninovel
{
    /// <summary>An actor manager, as seen with its state, metadata and configuration types.</summary>
    public interface IActorManager<TActor, TState, TMeta, TConfig>
    {
        void CollectActors(ICollection<TActor> into);
    }

    /// <summary>Choice handler actor state (type argument only).</summary>
    public class ChoiceHandlerState
    {
    }

    /// <summary>Choice handler actor metadata (type argument only).</summary>
    public class ChoiceHandlerMetadata
    {
    }

    /// <summary>The choice handlers.</summary>
    public interface IChoiceHandlerManager
        : IActorManager<IChoiceHandlerActor, ChoiceHandlerState, ChoiceHandlerMetadata, ChoiceHandlersConfiguration>
    {
    }

    /// <summary>An actor that offers choices to the player.</summary>
    public interface IChoiceHandlerActor : IActor
    {
        void CollectChoices(ICollection<Choice> into);
        void HandleChoice(string id);
    }

    /// <summary>One offered choice.</summary>
    public class Choice
    {
        public Choice(string id, string summary)
        {
            Id = id;
            Summary = summary;
        }

        public string Id { get; }
        public string Summary { get; }
    }

    /// <summary>The choice handler manager service.</summary>
    public class ChoiceHandlerManager : ActorManager<IChoiceHandlerActor>, IChoiceHandlerManager
    {
        internal void Reset()
        {
            var actors = new List<IChoiceHandlerActor>();
            CollectActors(actors);
            foreach (var actor in actors)
                if (actor is ChoiceHandler handler) handler.Clear();
        }
    }

    /// <summary>A choice handler whose choices are buttons on a <see cref="ChoiceHandlerPanel"/>.</summary>
    public class ChoiceHandler : Actor, IChoiceHandlerActor
    {
        readonly List<Choice> choices = new List<Choice>();
        readonly ChoiceHandlerPanel panel;

        public ChoiceHandler(string id, ChoiceHandlerPanel panel) : base(id)
        {
            this.panel = panel;
        }

        public override bool Visible
        {
            get { return panel != null && panel.gameObject.activeSelf; }
            set { if (panel != null) panel.gameObject.SetActive(value); }
        }

        public void CollectChoices(ICollection<Choice> into)
        {
            foreach (var choice in choices) into.Add(choice);
        }

        // Host entry point: offers a choice, as a script's choice line would; it shows as a
        // button on the choice panel, and clicking it handles the choice.
        public Choice AddChoice(string summary)
        {
            var choice = new Choice(Guid.NewGuid().ToString("N"), summary);
            choices.Add(choice);
            Visible = true;
            if (panel != null) panel.AddButton(summary, () => HandleChoice(choice.Id));
            return choice;
        }

        /// <summary>Takes the choice: the handler's choices are cleared and its panel hidden.</summary>
        public void HandleChoice(string id)
        {
            if (choices.Exists(c => c.Id == id)) Clear();
            else Debug.LogWarning($"No choice '{id}' in choice handler '{Id}'.");
        }

        internal void Clear()
        {
            choices.Clear();
            if (panel != null) panel.ClearButtons();
            Visible = false;
        }
    }
}
