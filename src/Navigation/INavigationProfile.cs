/*
 * What a host's navigation profile declares: the kinds of navigation it serves, the scene it is
 * for, its car and mission types, and hooks run when its scene becomes active or inactive.
 */
using System.Collections.Generic;

namespace SimpleCore.Navigation
{
    public interface INavigationProfile
    {
        NavKind Kind { get; }
        string SceneId { get; }
        string DisplayName { get; }
        IReadOnlyList<NavKind> Kinds { get; }
        string Version { get; }
        IReadOnlyList<System.Type> CarTypes { get; }
        IReadOnlyList<System.Type> MissionTypes { get; }
        void OnActivate(ISceneContext context);
        void OnDeactivate(ISceneContext context);
    }

    /// <summary>A kind of navigation, told apart by its name.</summary>
    public record NavKind(string Name);

    /// <summary>The host's scene, handed to a profile's activation hooks.</summary>
    public interface ISceneContext
    {
    }
}
