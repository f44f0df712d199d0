// Stand-in for Naninovel's actors (Naninovel runtime): the actor interfaces, a plain actor that
// keeps its state, the character and background managers, and the Tween/Transition values that
// actor changes take. Nothing is drawn: changes apply at once.
using System.Collections.Generic;
using UnityEngine;

namespace Naninovel
{
    /// <summary>A scene actor (character, background, printer, choice handler).</summary>
    public interface IActor
    {
        string Id { get; }
        string Appearance { get; set; }
        bool Visible { get; set; }
        Color TintColor { get; set; }
        Vector3 Position { get; set; }
        Vector3 Scale { get; set; }
        Awaitable ChangeAppearance(string appearance, Tween tween, Transition transition = default, AsyncToken token = default);
        Awaitable ChangeVisibility(bool visible, Tween tween, AsyncToken token = default);
    }

    /// <summary>A character actor.</summary>
    public interface ICharacterActor : IActor
    {
    }

    /// <summary>A background actor.</summary>
    public interface IBackgroundActor : IActor
    {
    }

    /// <summary>An actor that keeps the state set on it; derive from it for own actor kinds.</summary>
    public class Actor : IActor
    {
        public Actor(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public virtual string Appearance { get; set; }
        public virtual bool Visible { get; set; }
        public virtual Color TintColor { get; set; } = Color.white;
        public virtual Vector3 Position { get; set; }
        public virtual Vector3 Scale { get; set; } = Vector3.one;

        public virtual Awaitable ChangeAppearance(string appearance, Tween tween, Transition transition = default, AsyncToken token = default)
        {
            Appearance = appearance;
            return Async.Completed;
        }

        public virtual Awaitable ChangeVisibility(bool visible, Tween tween, AsyncToken token = default)
        {
            Visible = visible;
            return Async.Completed;
        }
    }

    /// <summary>A plain character actor.</summary>
    public class CharacterActor : Actor, ICharacterActor
    {
        public CharacterActor(string id) : base(id)
        {
        }
    }

    /// <summary>A plain background actor; the base for own background kinds.</summary>
    public class BackgroundActor : Actor, IBackgroundActor
    {
        public BackgroundActor(string id) : base(id)
        {
        }
    }

    /// <summary>Actors of one kind, by id.</summary>
    public class ActorManager<TActor> where TActor : class, IActor
    {
        readonly Dictionary<string, TActor> actors = new Dictionary<string, TActor>();

        // Host entry point: adds an actor (or replaces the one with its Id), as a script's first
        // use of that actor would create it.
        public void AddActor(TActor actor)
        {
            actors[actor.Id] = actor;
        }

        public bool ActorExists(string id)
        {
            return id != null && actors.ContainsKey(id);
        }

        public TActor GetActor(string id)
        {
            return id != null && actors.TryGetValue(id, out var actor) ? actor : null;
        }

        public void CollectActors(ICollection<TActor> into)
        {
            foreach (var actor in actors.Values) into.Add(actor);
        }
    }

    /// <summary>The characters.</summary>
    public interface ICharacterManager
    {
        bool ActorExists(string id);
        ICharacterActor GetActor(string id);
    }

    /// <summary>The backgrounds.</summary>
    public interface IBackgroundManager
    {
        bool ActorExists(string id);
        IBackgroundActor GetActor(string id);
    }

    /// <summary>The character manager service.</summary>
    public class CharacterManager : ActorManager<ICharacterActor>, ICharacterManager
    {
    }

    /// <summary>The background manager service.</summary>
    public class BackgroundManager : ActorManager<IBackgroundActor>, IBackgroundManager
    {
    }

    /// <summary>Easing curves.</summary>
    public enum EasingType
    {
        Linear
    }

    /// <summary>How an actor change animates (inert: changes apply at once).</summary>
    public struct Tween
    {
        public Tween(float duration, EasingType easing = EasingType.Linear, bool ignoreTimeScale = false, bool complete = false)
        {
        }
    }

    /// <summary>A named transition effect between appearances (inert).</summary>
    public struct Transition
    {
        public Transition(string name)
        {
        }
    }
}
