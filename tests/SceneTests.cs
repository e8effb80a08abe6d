/*
 * Tests editing of the static scene: track validation, the site-pair track index, the add and
 * remove hooks, tags, JSON settings, Diagnosis notices and log files, and navigation profile
 * defaults. Scene tests rebuild through SceneFixture.Build, which clears the shared scene first.
 * Tests that attach hooks or move the log root put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SimpleCore.Library;
using SimpleCore.Navigation;
using SimpleCore.PropType;
using Xunit;

namespace SimpleCore.Tests
{
    public class SceneTests
    {
        [Fact]
        public void SceneEditing_RefusesLooseTracks_RestoresTheIndex_AndRaisesHooks()
        {
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f) }, new[] { (11, 1, 2), (12, 2, 3) });
            var added = new List<Prop>();
            var removed = new List<Prop>();
            Action<Prop> onAdd = added.Add, onRemove = removed.Add;
            SimpleLib.OnAdd += onAdd;
            SimpleLib.OnRemove += onRemove;
            try
            {
                // A track whose siteB does not exist is refused with this message and not stored,
                // as the following GetTrack(13) shows.
                Assert.Equal("track connected siteB 9 doesn't exist", Assert.Throws<Exception>(() => SimpleLib.SetTrack(new Track { id = 13, siteA = 1, siteB = 9 })).Message);
                Assert.Null(SimpleLib.GetTrack(13));
                // Track 21 joins the same two sites as track 11 in reverse order. The index finds
                // it for the pair 1-2, so the pair is matched regardless of order.
                SimpleLib.SetTrack(new Track { id = 21, siteA = 2, siteB = 1 });
                Assert.Equal(21, SimpleLib.TryGetTrack(1, 2).id);
                SimpleLib.RemoveTrack(21);
                // Removing track 21 makes track 11 the pair's track again instead of leaving the
                // pair empty.
                Assert.Equal(11, SimpleLib.TryGetTrack(2, 1).id);
                // GetTrack on a pair with no track returns null and also posts a warning to
                // Diagnosis.
                Assert.Null(SimpleLib.GetTrack(1, 3));
                Assert.Contains(Diagnosis.GetAllDiagnosis(), d => d.content == "Warning, getting null track(1-3)");
                // Removing S3 also removes track 12, leaving sites 1 and 2 and track 11. OnRemove
                // is raised for the site but not for track 12, as the removed list shows.
                SimpleLib.RemoveSite(3);
                Assert.Null(SimpleLib.GetTrack(12));
                Assert.Equal(new[] { 1, 2, 11 }, SimpleLib.Things().Select(p => p.id));
                SimpleLib.SetCar(new Simulation.SimulatedCar { id = 31 });
                SimpleLib.RemoveCar(31);
                // Removing car 31 a second time does not throw and raises no second OnRemove.
                SimpleLib.RemoveCar(31);
                // Items from Build and the refused track 13 raised no hook, because the hooks were
                // attached after Build and track 13 was never stored.
                Assert.Equal(new[] { 21, 31 }, added.Select(p => p.id));
                Assert.Equal(new[] { 21, 3, 31 }, removed.Select(p => p.id));
            }
            finally
            {
                SimpleLib.OnAdd -= onAdd;
                SimpleLib.OnRemove -= onRemove;
            }
        }

        [Fact]
        public void TrackIndex_FollowsAMovedEnd_AndDropsTheTracksOfARemovedSite()
        {
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f), (4, 0f, 4000f) }, new[] { (11, 1, 2), (12, 2, 3) });
            var track = SimpleLib.GetTrack(12);
            // Changing an end of a stored track moves it in the index at once: the pair 2-4 finds
            // it and 2-3 no longer does.
            track.siteB = 4;
            Assert.Same(track, SimpleLib.TryGetTrack(4, 2));
            Assert.Null(SimpleLib.TryGetTrack(2, 3));
            track.siteA = 1;
            Assert.Same(track, SimpleLib.TryGetTrack(1, 4));
            Assert.Null(SimpleLib.TryGetTrack(2, 4));
            // Tracks 11 (1-2) and 12 (now 1-4) both touch S1, so removing S1 drops both from the
            // index and from the relatedTracks of S2 and S4.
            SimpleLib.RemoveSite(1);
            Assert.Null(SimpleLib.TryGetTrack(2, 1));
            Assert.Null(SimpleLib.TryGetTrack(4, 1));
            Assert.Empty(SimpleLib.GetSite(2).relatedTracks);
            Assert.Empty(SimpleLib.GetSite(4).relatedTracks);
        }

        [Fact]
        public void Tags_KeepFirstOrOverwrite_AndLogThroughDiagnosis()
        {
            // The site is never added to the scene; tags work on a standalone Site.
            var site = new Site { id = 7001, name = "tagged" };
            var tags = site.tags;
            Assert.True(tags.AddIfNone("a"));
            // AddIfNone returns false for an existing key and keeps its value, so a still has no
            // value, which IsEqual with null confirms.
            Assert.False(tags.AddIfNone("a", "x"));
            Assert.True(tags.IsEqual("a", null));
            tags.Add("b", "1");
            // Tags are joined by commas, as key:value where a value exists and as the bare key
            // otherwise.
            Assert.Equal("a,b:1", tags.ToString());
            // With Log set, each change posts a notice naming the owner as Site:name(id) and
            // ending with the full tag list; Add then overwrites b from 1 to 2.
            tags.Log = Diagnosis.Level.LogAndToast;
            tags.Add("b", "2");
            Assert.True(tags.IsEqual("b", "2"));
            Assert.Contains(Diagnosis.GetAllDiagnosis(), d => d.content.StartsWith("Site:tagged(7001), tag add b:2") && d.content.EndsWith("current tags=a,b:2"));
        }

        [Fact]
        public void Settings_RoundTripThroughJson_WithoutTheSceneStatus()
        {
            var conf = new Config { Traffic_MaxHoldingLocks = 2, useEnvelope = true };
            conf.status.reachabilityState = new[] { "door" };
            var json = JsonConvert.SerializeObject(conf);
            // The status part is not serialized, and after deserializing reachabilityState is
            // empty rather than null.
            Assert.DoesNotContain("reachabilityState", json);
            var back = JsonConvert.DeserializeObject<Config>(json);
            Assert.Equal(2, back.Traffic_MaxHoldingLocks);
            Assert.True(back.useEnvelope);
            Assert.Empty(back.status.reachabilityState);
        }

        [Fact]
        public void Diagnosis_ReplacesTaggedNotices_DePostsThem_AndWritesTaggedLogFolders()
        {
            // A later post under the same tag replaces the earlier notice, so only second remains
            // for scene-a.
            Diagnosis.Post("first", "scene-a");
            Diagnosis.Post("second", "scene-a");
            Diagnosis.Post("other", "scene-b");
            Assert.Equal(new[] { "second" }, Diagnosis.GetAllDiagnosis().Where(d => d.tag == "scene-a").Select(d => d.content));
            // Dropping a middle notice moves the last one into its slot; that one is then last.
            Diagnosis.DePost("scene-a");
            Diagnosis.DePost("scene-b");
            // A de-posted notice stays in the list with its tag prefixed, in the form tag>
            // content.
            Assert.Contains(Diagnosis.GetAllDiagnosis(), d => d.content == "scene-a> second");
            Assert.Contains(Diagnosis.GetAllDiagnosis(), d => d.content == "scene-b> other");
            // G posts its compile info when first used.
            var info = G.CompileInfo;
            Assert.Contains(Diagnosis.GetAllDiagnosis(), d => d.content == "SimpleCore CompileInfo=" + info);

            var root = Diagnosis.LogRootDirectory;
            // A fresh temporary root means the single-file check sees only this test's log;
            // finally deletes it and restores the previous root.
            Diagnosis.LogRootDirectory = Path.Combine(Path.GetTempPath(), "simplecore-log-" + Guid.NewGuid());
            try
            {
                // specialFolder puts the entry in a folder named after the tag with / replaced by
                // _, so car/1 goes to car_1.
                Diagnosis.Log("into its own folder", "car/1", specialFolder: true);
                // Logs are written later, so they are flushed before the file is read.
                Diagnosis.FlushPendingLogs();
                var file = Directory.GetFiles(Path.Combine(Diagnosis.LogRootDirectory, "car_1"), "*.log", SearchOption.AllDirectories).Single();
                var now = DateTime.Now;
                // Files are split per quarter hour: at 14:37 the name ends in -14Q(30).log, since
                // 37 / 15 * 15 = 30 in integer arithmetic.
                Assert.Equal($"{now:yyyyMMdd-HH}Q({now.Minute / 15 * 15:d2}).log", Path.GetFileName(file));
                Assert.Contains(">car/1: into its own folder", File.ReadAllText(file));
            }
            finally
            {
                Directory.Delete(Diagnosis.LogRootDirectory, true);
                Diagnosis.LogRootDirectory = root;
            }
        }

        /// <summary>
        /// Only the kind and names are overridden, so the base class supplies Kinds, Version,
        /// CarTypes and OnActivate.
        /// </summary>
        class Profile : NavigationProfileBase
        {
            public override NavKind Kind { get; } = new NavKind("laser");
            public override string SceneId => "hall";
            public override string DisplayName => "Hall";
        }

        [Fact]
        public void NavigationProfile_DefaultsToItsOwnKind()
        {
            INavigationProfile profile = new Profile();
            // Kinds defaults to a list holding just Kind; Assert.Equal passes because NavKind
            // instances built from the same name compare equal.
            Assert.Equal(new[] { new NavKind("laser") }, profile.Kinds);
            Assert.Equal("1.0.0", profile.Version);
            Assert.Empty(profile.CarTypes);
            // OnActivate accepts null here without throwing.
            profile.OnActivate(null);
        }
    }
}
