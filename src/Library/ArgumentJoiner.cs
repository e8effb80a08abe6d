/*
 * Builds key-value text from a dictionary filled by chained Add calls, and a repeated id
 * overwrites the earlier value.
 */
using System.Collections.Generic;
using System.Linq;

namespace SimpleCore.Library
{
    public class ArgumentJoiner
    {
        private string join;
        private string stmt;
        private string start;
        private string end;
        private Dictionary<string, string> dict = new Dictionary<string, string>();

        public ArgumentJoiner(string join = "=", string stmt = ",", string start = "", string end = "")
        {
            this.join = join;
            this.stmt = stmt;
            this.start = start;
            this.end = end;
        }

        public ArgumentJoiner Add(string id, object obj)
        {
            dict[id] = obj.ToString();
            return this;
        }

        public override string ToString()
        {
            if (dict.Count == 0)
            {
                return "";
            }
            // With the default arguments, Add("a",1).Add("b",2) gives "a=1,b=2", while an empty
            // joiner returns "" without start or end.
            return start + string.Join(stmt, dict.Select(kv => kv.Key + join + kv.Value)) + end;
        }
    }
}
