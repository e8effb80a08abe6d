/*
 * Keeps a map of string tags to optional values for one Prop, and locks on the TagSet instance
 * around every read and write so several threads can touch the tags. A tag stored with a null
 * value counts as present but has no value. Add, AddIfNone and Remove take the caller's member,
 * file and line from caller-info attributes and pass a line to log. When Log is not None, log
 * writes that line into the owning Prop's debug history and may also raise a toast or a full Post
 * through Diagnosis.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SimpleCore.Library;

namespace SimpleCore.PropType
{
    public class TagSet
    {
        /// <summary>
        /// Backing map, where a null value marks a bare tag; ToString leaves the colon off such
        /// tags, so {a:null, b:"1"} renders as "a,b:1".
        /// </summary>
        Dictionary<string, string> entries = new Dictionary<string, string>();
        /// <summary>
        /// None turns log off entirely; Toast and LogAndToast also send the message to
        /// Diagnosis.Toast or Diagnosis.Post.
        /// </summary>
        public Diagnosis.Level Log = Diagnosis.Level.None;
        public Prop prop;

        public TagSet()
        {
        }

        public TagSet(Prop p)
        {
            prop = p;
        }

        /// <summary>
        /// prop must be set whenever Log is not None, because this reads prop's name and id, and
        /// the parameterless constructor leaves prop null; AppendDebug still applies the prop's own
        /// logtype filter.
        /// </summary>
        void log(string content)
        {
            if (Log != Diagnosis.Level.None)
            {
                prop.AppendDebug($"{content}, current tags={this}");
                string s = $"{prop.GetType().Name}:{prop.name}({prop.id}), {content}, current tags={this}";
                switch (Log)
                {
                    case Diagnosis.Level.Toast:
                        Diagnosis.Toast(s);
                        break;
                    case Diagnosis.Level.LogAndToast:
                        Diagnosis.Post(s);
                        break;
                }
            }
        }

        /// <summary>
        /// If the tag is already present this returns false and keeps the existing value, so only
        /// the first of several callers adds it; logging happens inside the lock.
        /// </summary>
        public bool AddIfNone(string tag, [CallerLineNumber] int callerLineNum = -1, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
        {
            lock (this)
            {
                if (entries.ContainsKey(tag))
                {
                    return false;
                }
                entries[tag] = null;
                log($"tag newly add {tag}:null, caller:{callerName} at {callerFilePath}:{callerLineNum}");
                return true;
            }
        }
        public bool AddIfNone(string tag, string value, [CallerLineNumber] int callerLineNum = -1, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
        {
            lock (this)
            {
                if (entries.ContainsKey(tag))
                {
                    return false;
                }
                entries[tag] = value;
                log($"tag newly add {tag}:{value ?? ""}, caller:{callerName} at {callerFilePath}:{callerLineNum}");
                return true;
            }
        }
        /// <summary>
        /// Unlike AddIfNone, this overwrites any existing value, for example replacing "3,5" with
        /// null, and it logs after releasing the lock.
        /// </summary>
        public void Add(string tag, [CallerLineNumber] int callerLineNum = -1, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
        {
            lock (this)
            {
                entries[tag] = null;
            }
            log($"tag add {tag}:null, caller:{callerName} at {callerFilePath}:{callerLineNum}");
        }
        public void Add(string tag, string value, [CallerLineNumber] int callerLineNum = -1, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
        {
            lock (this)
            {
                entries[tag] = value;
            }
            log($"tag add {tag}:{value ?? ""}, caller:{callerName} at {callerFilePath}:{callerLineNum}");
        }
        public void Remove(string tag, [CallerLineNumber] int callerLineNum = -1, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
        {
            lock (this)
            {
                entries.Remove(tag);
            }
            log($"tag remove {tag}, caller:{callerName} at {callerFilePath}:{callerLineNum}");
        }
        /// <summary>
        /// Removes every tag without logging.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                entries.Clear();
            }
        }
        /// <summary>
        /// A null val matches a tag stored without a value, while a missing tag gives false.
        /// </summary>
        public bool IsEqual(string tag, string val)
        {
            lock (this)
            {
                return entries.ContainsKey(tag) && entries[tag] == val;
            }
        }
        public bool ContainsKey(string tag)
        {
            lock (this)
            {
                return entries.ContainsKey(tag);
            }
        }
        public bool Contains(string tag)
        {
            lock (this)
            {
                return entries.ContainsKey(tag);
            }
        }
        public override string ToString()
        {
            lock (this)
            {
                return string.Join(",", entries.Select(p => p.Value == null ? p.Key : p.Key + ":" + p.Value));
            }
        }
        /// <summary>
        /// Returns a snapshot taken under the lock, so callers can enumerate it while other threads
        /// keep editing the tags.
        /// </summary>
        public KeyValuePair<string, string>[] ToArray()
        {
            lock (this)
            {
                return entries.ToArray();
            }
        }

        public bool TryGetValue(string key, out string value)
        {
            lock (this)
            {
                return entries.TryGetValue(key, out value);
            }
        }
        public int Count
        {
            get
            {
                lock (this)
                {
                    return entries.Count;
                }
            }
        }
        /// <summary>
        /// The getter returns null both for a missing tag and for a valueless one, so use
        /// ContainsKey to tell them apart; the setter writes without logging.
        /// </summary>
        public string this[string key]
        {
            get
            {
                lock (this)
                {
                    entries.TryGetValue(key, out var val);
                    return val;
                }
            }
            set
            {
                lock (this)
                {
                    entries[key] = value;
                }
            }
        }
    }
}
