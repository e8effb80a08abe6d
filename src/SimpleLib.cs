/*
 * Acts as a static front end to Scene.currentScene, keeping its site, car and track dictionaries
 * and its track index in step, and calling the OnAdd and OnRemove hooks after each change. Tracks
 * depend on sites: SetTrack accepts a track only when both end sites exist, records the track id
 * in each end's relatedTracks, and indexes the track under both orderings of the site pair.
 * RemoveTrack undoes these entries. Heuristic types are registered in SegmentPlan.Heuristics.
 * SanityCheckAll collects each car's own check messages, then reports any site held by more than
 * one car.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleCore.Compiler;
using SimpleCore.Library;
using SimpleCore.PropType;
using System.Reflection;
using System.Threading;

namespace SimpleCore
{

	public class SimpleLib
	{
		/// <summary>
		/// OnAdd and OnRemove are called with ?., so the host may leave them unset.
		/// </summary>
		public static Func<bool> CheckAllowClosing;
		public static Func<bool> CheckAllowExit;
		public static Action<Prop> OnAdd;
		public static Action<Prop> OnRemove;
		public static Func<string, VirtualPainter> GetPainter;
        public static Action<Thread> OnKeepAliveStucked;
        public static OnPlanFailHandler OnPlanFail;

        public delegate void OnPlanFailHandler(SegmentPlan plan, Exception ex);

        /// <summary>
        /// Unlike the Type overload, this adds without checking for duplicates, so registering the
        /// same T twice lists it twice.
        /// </summary>
        public static void AddHeuristics<T>() where T : HeuristicsContainer
		{
			SegmentPlan.Heuristics.Add(typeof(T));
		}

		/// <summary>
		/// A type that is not a HeuristicsContainer is only logged at debug level and is not
		/// rejected with an exception. A type that is already registered is ignored.
		/// </summary>
		public static void AddHeuristics(Type t)
		{
			if(typeof(HeuristicsContainer).IsAssignableFrom(t))
            {
				if (!SegmentPlan.Heuristics.Contains(t))
					SegmentPlan.Heuristics.Add(t);
			}
			else
			{
				D.Log($"Type {t.Name}({t.FullName} is not HeuristicsContainer", D.LogLevel.Debug);
			}
		}

		/// <summary>
		/// 移除指定程序集中的所有启发式
		/// </summary>
		/// <returns>移除条目数</returns>
		public static int RemoveHeuristicsByAssembly(Assembly asm)
		{
			// A null assembly counts as zero entries removed.
			if (asm == null)
				return 0;
			return SegmentPlan.Heuristics.RemoveAll(
				t => t.Assembly == asm);
		}

        public static string[] GetAllLayerNames()
        {
            // Names are gathered from every site, track and car, each name once.
            return Things().Select(p => p.layerName).Distinct().ToArray();
        }

        public static Site[] GetAllSites()
        {
            return Scene.currentScene.Sites.Values.ToArray();
        }

        public static Track[] GetAllTracks()
        {
            return Scene.currentScene.Tracks.Values.ToArray();
        }

		/// <summary>
		/// An unknown id returns null rather than throwing, as GetSite and GetCar also do.
		/// </summary>
		public static Track GetTrack(int id)
		{
			if (!Scene.currentScene.Tracks.ContainsKey(id))
				return null;
			return Scene.currentScene.Tracks[id];
        }

		/// <summary>
		/// Looks up the track the same way as TryGetTrack, but a miss also pushes a warning status
		/// before returning null.
		/// </summary>
		public static Track GetTrack(int siteA, int siteB)
		{
            Track re = TryGetTrack(siteA, siteB);
            if (re == null)
            {
                G.pushStatus($"Warning, getting null track({siteA}-{siteB})");
                return null;
            }
            return re;
		}

		/// <summary>
		/// The order of the site ids does not matter: (3,7) and (7,3) both find the track joining
		/// sites 3 and 7.
		/// </summary>
		public static Track TryGetTrack(int siteA, int siteB)
		{
            //utilize O(1) trackIndex
            if (Scene.currentScene.trackIndex.TryGetValue((siteA, siteB), out var re))
                return re;
            if (Scene.currentScene.trackIndex.TryGetValue((siteB, siteA), out re))
                return re;
            return null;
		}

		public static Site GetSite(int id)
		{
			if (!Scene.currentScene.Sites.ContainsKey(id))
				return null;
			return Scene.currentScene.Sites[id];
		}

		public static AbstractCar GetCar(int id)
		{
            if (!Scene.currentScene.Cars.ContainsKey(id))
				return null;
			return Scene.currentScene.Cars[id];
		}

		/// <summary>
		/// Returns null both when no car has the id and when that car is not a T.
		/// </summary>
		public static T GetCar<T>(int id) where T : AbstractCar
		{
			if(Scene.currentScene.Cars.TryGetValue(id, out var car))
			{
				if (car is T re)
					return re;
			}
			return null;
		}
        public static AbstractCar[] GetAllCars()
        {
            return Scene.currentScene.Cars.Values.ToArray();
        }
        
        public static AbstractCar[] GetSchedulingCars()
        {
            return Scene.currentScene.Cars.Values.Where(c => c.status.usage.Get().scheduling).ToArray();
        }

        /// <summary>
        /// Results are ordered sites first, then tracks, then cars.
        /// </summary>
        public static Prop[] Things()
        {
            return Scene.currentScene.Sites.Values.Concat<Prop>(Scene.currentScene.Tracks.Values).Concat(Scene.currentScene.Cars.Values).ToArray();
        }

        /// <summary>
        /// Replaces the whole scene, so every entry goes at once and OnRemove is not raised.
        /// </summary>
        public static void Clear()
        {
            Scene.currentScene = new Scene();
        }

        /// <summary>
        /// Overwrites any site with the same id. The new object's own relatedTracks list is the one
        /// kept.
        /// </summary>
        public static void SetSite(Site site)
        {
            Scene.currentScene.Sites[site.id] = site;
            OnAdd?.Invoke(site);
        }

        /// <summary>
        /// Both ends are checked before any change, so a bad track leaves the scene untouched.
        /// Setting a track id again adds it to relatedTracks again.
        /// </summary>
        public static void SetTrack(Track track)
        {
            if (GetSite(track.siteA) == null)
                throw new Exception($"track connected siteA {track.siteA} doesn't exist");
            if (GetSite(track.siteB) == null)
                throw new Exception($"track connected siteB {track.siteB} doesn't exist");
            Scene.currentScene.Tracks[track.id] = track;
            Scene.currentScene.Sites[track.siteA].relatedTracks.Add(track.id);
            Scene.currentScene.Sites[track.siteB].relatedTracks.Add(track.id);
            // Both orderings are written. A later track between the same pair therefore replaces
            // the earlier one in the index.
            Scene.currentScene.trackIndex[(track.siteA, track.siteB)] = track;
            Scene.currentScene.trackIndex[(track.siteB, track.siteA)] = track;
            OnAdd?.Invoke(track);
        }

        public static void SetCar(AbstractCar car)
        {
            Scene.currentScene.Cars[car.id] = car;
            OnAdd?.Invoke(car);
        }

        public static void RemoveTrack(int i)
        {
            if (!Scene.currentScene.Tracks.TryGetValue(i, out var t))
                return;
            Scene.currentScene.Tracks.TryRemove(i, out _);
            if(Scene.currentScene.Sites.ContainsKey(t.siteA))
                Scene.currentScene.Sites[t.siteA].relatedTracks.RemoveAll(p => p == i);
            if (Scene.currentScene.Sites.ContainsKey(t.siteB))
                Scene.currentScene.Sites[t.siteB].relatedTracks.RemoveAll(p => p == i);
            // Listeners run while trackIndex may still map the pair to this track.
            OnRemove?.Invoke(t);
            var indices = Scene.currentScene.trackIndex;
            indices.TryRemove(KeyValuePair.Create((t.siteA, t.siteB), t));
            indices.TryRemove(KeyValuePair.Create((t.siteB, t.siteA), t));
            // Puts back any other track joining the same pair. Example: tracks 1 and 2 both join
            // sites 3 and 7, and the index holds 2. Removing 2 drops (3,7) and (7,3), and this
            // loop re-adds track 1 under both keys.
            if (Scene.currentScene.Sites.TryGetValue(t.siteA, out var sa))
            {
                foreach (var item in sa.relatedTracks.ToArray())
                {
                    if (Scene.currentScene.Tracks.TryGetValue(item, out var tX))
                    {
                        if ((tX.siteA == t.siteA && tX.siteB == t.siteB) ||
                            (tX.siteA == t.siteB && tX.siteB == t.siteA))
                        {
                            indices.TryAdd((tX.siteA, tX.siteB), tX);
                            indices.TryAdd((tX.siteB, tX.siteA), tX);
                        }
                    }
                }
            }
        }

        public static void RemoveSite(int id)
        {
            if (!Scene.currentScene.Sites.TryGetValue(id, out var s))
                return;
            Scene.currentScene.Sites.TryRemove(id, out _);
            // Linked tracks are removed from Tracks directly, so OnRemove is raised once, for the
            // site only. Each also leaves the track index and its other end's relatedTracks.
            foreach (var item in s.relatedTracks)
            {
                if (!Scene.currentScene.Tracks.TryRemove(item, out var t))
                    continue;
                Scene.currentScene.trackIndex.TryRemove(KeyValuePair.Create((t.siteA, t.siteB), t));
                Scene.currentScene.trackIndex.TryRemove(KeyValuePair.Create((t.siteB, t.siteA), t));
                GetSite(t.GetOther(id))?.relatedTracks.RemoveAll(p => p == item);
            }
            OnRemove?.Invoke(s);
        }

        public static void RemoveCar(int id)
        {
            // An unknown id does nothing, and no hook fires.
            if (!Scene.currentScene.Cars.TryGetValue(id, out var c))
                return;
            Scene.currentScene.Cars.TryRemove(id, out _);
            OnRemove?.Invoke(c);
        }

        public static string[] SanityCheckAll()
        {
            var issues = new List<string>();
            foreach (var car in GetAllCars())
            {
                // A check that throws becomes an issue line, so the remaining cars are still
                // checked.
                try
                {
                    var msg = car.SanityCheck();
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        issues.Add(msg);
                    }
                }
                catch (Exception ex)
                {
                    issues.Add($"car {car.id} ({car.name}) SanityCheck threw: {ex.Message}");
                }
            }
            // Maps each site id to the first car seen holding it.
            var lockOwner = new Dictionary<int, int>();
            foreach (var car in GetAllCars())
            {
                if (car.status.holdingLocks == null) continue;
                foreach (var lk in car.status.holdingLocks)
                {
                    // Lock ids of zero or below are skipped.
                    if (lk <= 0) continue;
                    if (lockOwner.TryGetValue(lk, out var existing))
                    {
                        // Example: cars 4 and 9 both hold site 12, giving one line naming 4 and 9.
                        // A third holder adds another line naming car 4 again.
                        issues.Add($"CONFLICT: site {lk} locked by both car {existing} and car {car.id}");
                    }
                    else
                    {
                        lockOwner[lk] = car.id;
                    }
                }
            }
            return issues.ToArray();
        }
    }


}
