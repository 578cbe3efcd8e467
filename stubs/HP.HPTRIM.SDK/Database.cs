// Stand-in for HP Records Manager's .NET SDK (HP.HPTRIM.SDK) and its workgroup server: the folder named by
// WorkgroupServerName stands for the server and the file <Id>.json in it for the database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HP.HPTRIM.SDK
{
    public enum BaseObjectTypes
    {
        Record
    }

    /// <summary>
    /// A Records Manager database, read from the file &lt;Id&gt;.json in the folder named by WorkgroupServerName.
    /// </summary>
    public class Database : IDisposable
    {
        public string Id { get; set; }

        public string WorkgroupServerName { get; set; }

        internal JObject Data { get; private set; }

        public void Connect()
        {
            var path = Path.Combine(WorkgroupServerName, Id + ".json");
            using (var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None })
            {
                Data = JObject.Load(reader);
            }
        }

        public void Dispose()
        {
            Data = null;
        }

        /// <summary>
        /// Finds the entry of the named list whose key has the value; throws when there is none.
        /// </summary>
        internal JObject Find(string list, string key, JToken value)
        {
            return Data[list]?.Children<JObject>().FirstOrDefault(o => JToken.DeepEquals(o[key], value))
                ?? throw new InvalidOperationException($"{list} holds no {key} {value}");
        }
    }

    /// <summary>
    /// A search for records; the only search string is container:N, the records whose Container is record N.
    /// </summary>
    public class TrimMainObjectSearch
    {
        private readonly Database _database;
        private long _containerUri;
        private bool _lastUpdatedFirst;

        public TrimMainObjectSearch(Database database, BaseObjectTypes objectType)
        {
            _database = database;
        }

        public long SkipCount { get; set; }

        public void SetSearchString(string searchString)
        {
            // Only container:N is accepted here, unlike the SDK, which takes many other search
            // clauses.
            if (!searchString.StartsWith("container:") || !long.TryParse(searchString.Substring("container:".Length), out _containerUri))
            {
                throw new ArgumentException($"Unsupported search string: {searchString}");
            }
        }

        public void SetSortString(string sortString)
        {
            if (sortString != "updated-")
            {
                throw new ArgumentException($"Unsupported sort string: {sortString}");
            }
            _lastUpdatedFirst = true;
        }

        public IEnumerator<Record> GetEnumerator()
        {
            var records = _database.Data["Records"].Children<JObject>()
                .Where(r => (long?)r["Container"] == _containerUri)
                .Select(r => new Record(_database, r));
            if (_lastUpdatedFirst)
            {
                records = records.OrderByDescending(r => r.LastUpdatedOn.ToDateTime());
            }
            return records.Skip((int)SkipCount).GetEnumerator();
        }
    }
}
