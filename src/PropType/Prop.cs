/*
 * Defines the base map item, which has an id, a layer, a name, free-form string fields, a TagSet
 * and a capped debug history, and two items built on it: sites with a position and per-car
 * availability, and tracks joining two sites. All items draw ids from one static counter, and ReID
 * lifts that counter above the ids already in the current scene. Once a track is registered with
 * SimpleLib, its site setters keep each site's relatedTracks list in step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SimpleCore.Library;

namespace SimpleCore.PropType
{
    public class Prop
    {
        # region FIELDS
        /// <summary>
        /// The initializer calls GenerateID for each new instance, so every construction uses up an
        /// id even when a load later overwrites the value.
        /// </summary>
        [FieldMember(locked = true)]
        public int id = GenerateID();

        [FieldMember]
        public string layerName = "g";

        [FieldMember]
        public string name = "NoName";

        /// <summary>
        /// Extra settings stored as strings; Site keeps mustFree here, and AppendDebug reads a
        /// logtype override from it.
        /// </summary>
        public Dictionary<string, string> fields = new Dictionary<string, string>();
        # endregion

        [JsonIgnore]
        public TagSet tags { get; set; }

        [JsonIgnore]
        public ConcurrentQueue<string> debugQueue { get; set; } = new ConcurrentQueue<string>();
        private static int curID = 0;

        public Prop()
        {
            tags = new TagSet(this);
        }

        private static object sync = new object();

        /// <summary>
        /// Sets the counter to the largest of initID and the existing car, track and site keys, so
        /// GenerateID returns one more than that; for example, initID 0 with a highest key of 42
        /// gives 43 next.
        /// </summary>
        public static void ReID(int initID = 0)
        {
            curID = initID;
            if (Scene.currentScene.Cars.Keys.Count > 0)
            {
                curID = Math.Max(curID, Scene.currentScene.Cars.Keys.Max());
            }
            if (Scene.currentScene.Tracks.Keys.Count > 0)
            {
                curID = Math.Max(curID, Scene.currentScene.Tracks.Keys.Max());
            }
            if (Scene.currentScene.Sites.Keys.Count > 0)
            {
                curID = Math.Max(curID, Scene.currentScene.Sites.Keys.Max());
            }
        }
        public static int GenerateID()
        {
            lock (sync)
            {
                curID++;
                return curID;
            }
        }

        public T ReadFields<T>()
        {
            return StringDictConvert<T>.Convert(fields);
        }

        public virtual void Edit()
        {
        }

        /// <summary>
        /// Log types are single characters, and an entry is kept only if logtype shares a character
        /// with the prop's logtype field, or with DebugTypes when that field is absent (for example
        /// "SE" admits "S"). A kept entry goes to Diagnosis.Log, tagged with the type name, name
        /// and id, and into debugQueue, which drops its oldest entry once it holds more than 300.
        /// </summary>
        public void AppendDebug(string debug, string logtype = "S")
        {
            string tp = Scene.conf.DebugTypes;
            if (fields.ContainsKey("logtype"))
            {
                tp = fields["logtype"];
            }
            if (!tp.Intersect(logtype).Any())
            {
                return;
            }
            if (typeName == null)
            {
                typeName = GetType().Name;
            }
            Diagnosis.Log(debug, $"{typeName}:{name}({id})");
            debugQueue.Enqueue($"[{DateTime.Now}]{debug}");
            if (debugQueue.Count > 300)
            {
                debugQueue.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Type name, cached on first use by AppendDebug.
        /// </summary>
        private string typeName;
    }

    [PropType("Site")]
    public class Site : Prop
    {
        # region FIELDS
        [FieldMember]
        public float x, y;

        /// <summary>
        /// Stored in fields as a JSON int array, so {3,7} is written as "[3,7]"; a missing entry
        /// reads back as an empty array.
        /// </summary>
        public int[] mustFree
        {
            get
            {
                if (!fields.TryGetValue("mustFree", out string str))
                {
                    return new int[] { };
                }
                return JsonConvert.DeserializeObject<int[]>(str);
            }
            set
            {
                fields["mustFree"] = "[" + string.Join(",", value) + "]";
            }
        }
        # endregion

        public class SiteStat : PropStatus
        {
            public int owner = -1;
        }

        [JsonIgnore]
        public virtual SiteStat status { get; set; } = new SiteStat();
        [JsonIgnore]
        public List<int> relatedTracks { get; set; } = new List<int>();

        [JsonIgnore]
        public System.Numerics.Vector2 v2
        {
            get
            {
                return new System.Numerics.Vector2(x, y);
            }
            set
            {
                x = value.X;
                y = value.Y;
            }
        }

        /// <summary>
        /// The "unavailable" tag has two forms: a null value blocks every car, while a comma list
        /// of car ids such as "3,5" blocks only those cars.
        /// </summary>
        public void MakeAllCarsUnavailable()
        {
            tags.Add("unavailable");
        }
        /// <summary>
        /// Removes the whole tag, which also clears any per-car list.
        /// </summary>
        public void MakeAllCarsAvailable()
        {
            tags.Remove("unavailable");
        }
        /// <summary>
        /// Appends the car's id to the existing list without checking whether it is already there.
        /// </summary>
        public void MakeCarUnavailable(AbstractCar car)
        {
            var arr = tags.TryGetValue("unavailable", out var v) ? v?.Split(',') : new string[0];
            // A null value already blocks every car, this one included.
            if (arr == null) return;
            tags.Add("unavailable", string.Join(",", arr.Concat(new[] { car.id.ToString() })));
        }
        /// <summary>
        /// Removes every occurrence of the car's id and drops the tag once the list is empty: "3,5"
        /// minus car 5 leaves "3", and then minus car 3 removes the tag.
        /// </summary>
        public void MakeCarAvailable(AbstractCar car)
        {
            var arr = tags.TryGetValue("unavailable", out var v) && v != null ? v.Split(',').ToList() : new List<string>();
            arr.RemoveAll(p => int.Parse(p) == car.id);
            if (arr.Count == 0)
            {
                tags.Remove("unavailable");
            }
            else
            {
                tags.Add("unavailable", string.Join(",", arr));
            }
        }
        /// <summary>
        /// Returns true when the tag is present and either has no value or lists this car's id;
        /// with no tag it returns false.
        /// </summary>
        public bool TestCarAvailable(AbstractCar car)
        {
            return tags.TryGetValue("unavailable", out var v) && (v == null || v.Split(',').Contains(car.id.ToString()));
        }
    }

    [PropType("Track")]
    public class Track : Prop
    {
        # region FIELDS
        public int _siteA, _siteB;

        [FieldMember]
        public int direction;

        /// <summary>
        /// The setter moves this id from the old site's relatedTracks to the new site's, adding it
        /// at most once, and moves the track index from the old pair of ends to the new one, but
        /// only when SimpleLib resolves this track's id to this same instance; before that only
        /// the field changes.
        /// </summary>
        public int siteA {
            get => _siteA; 
            set {
                if (SimpleLib.GetTrack(id) == this)
                {
                    SimpleLib.GetSite(_siteA)?.relatedTracks.Remove(id);
                    if (SimpleLib.GetSite(value) is Site site && !site.relatedTracks.Contains(id))
                    {
                        site.relatedTracks.Add(id);
                    }
                    Scene.currentScene.trackIndex.TryRemove(KeyValuePair.Create((_siteA, siteB), this));
                    Scene.currentScene.trackIndex.TryRemove(KeyValuePair.Create((siteB, _siteA), this));
                    Scene.currentScene.trackIndex[(value, siteB)] = this;
                    Scene.currentScene.trackIndex[(siteB, value)] = this;
                }
                _siteA = value;
            }
        }
        public int siteB {
            get => _siteB; 
            set {
                if (SimpleLib.GetTrack(id) == this)
                {
                    SimpleLib.GetSite(_siteB)?.relatedTracks.Remove(id);
                    if (SimpleLib.GetSite(value) is Site site && !site.relatedTracks.Contains(id))
                    {
                        site.relatedTracks.Add(id);
                    }
                    Scene.currentScene.trackIndex.TryRemove(KeyValuePair.Create((siteA, _siteB), this));
                    Scene.currentScene.trackIndex.TryRemove(KeyValuePair.Create((_siteB, siteA), this));
                    Scene.currentScene.trackIndex[(siteA, value)] = this;
                    Scene.currentScene.trackIndex[(value, siteA)] = this;
                }
                _siteB = value;
            }
        }

        [FieldMember]
        public string typeInfo = "0";
        # endregion

        public Track()
        {
        }

        public Track(int siteA, int siteB)
        {
            if (siteA == siteB)
            {
                throw new Exception($"track {id} connect singleton site {siteA}");
            }
            this.siteB = siteB;
            this.siteA = siteA;
        }

        /// <summary>
        /// Returns siteA for any argument other than siteA, so passing siteA gives siteB, and an id
        /// matching neither end also gives siteA.
        /// </summary>
        public int GetOther(int site)
        {
            if (site != siteA)
                return siteA;
            else return siteB;
        }
    }
}
