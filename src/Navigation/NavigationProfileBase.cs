/*
 * Gives navigation profiles default members so that subclasses only supply Kind, SceneId and
 * DisplayName. Kinds wraps Kind in a new one-element array on each read, Version is fixed, the car
 * and mission type lists are empty, and the activation hooks do nothing until overridden.
 */
using System.Collections.Generic;

namespace SimpleCore.Navigation
{
    /// <summary>
    /// 便捷基类：默认 <see cref="Version"/> / <see cref="CarTypes"/> / <see cref="MissionTypes"/>，
    /// 并将 <see cref="INavigationProfile.Kinds"/> 默认为仅含本场景的 <see cref="Kind"/>。
    /// </summary>
    public abstract class NavigationProfileBase : INavigationProfile
    {
        public abstract NavKind Kind { get; }
        public abstract string SceneId { get; }
        public abstract string DisplayName { get; }

        public virtual IReadOnlyList<NavKind> Kinds => new[] { Kind };
        public virtual string Version => "1.0.0";
        public virtual IReadOnlyList<System.Type> CarTypes => System.Array.Empty<System.Type>();
        public virtual IReadOnlyList<System.Type> MissionTypes => System.Array.Empty<System.Type>();

        public virtual void OnActivate(ISceneContext context)
        {
        }

        public virtual void OnDeactivate(ISceneContext context)
        {
        }
    }
}
