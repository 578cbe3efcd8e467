// Stand-in for HP Records Manager's .NET SDK (HP.HPTRIM.SDK): a record and the values it holds, read from
// the database's data file.
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace HP.HPTRIM.SDK
{
    /// <summary>
    /// Every property reads the record's JSON object again on each access. A key that is left out
    /// gives null, false, 0 or a clear date. A record type, location or record given by Uri is
    /// looked up through Database.Find, which throws when no entry has that Uri.
    /// </summary>
    public enum PropertyIds
    {
        LastUpdatedBy
    }

    public class Record
    {
        public Record(Database database, TrimURI uri)
            : this(database, database.Find("Records", "Uri", uri.Value))
        {
        }

        internal Record(Database database, JObject data)
        {
            Database = database;
            Data = data;
        }

        internal JObject Data { get; }

        public Database Database { get; }

        public TrimURI Uri => new TrimURI((long)Data["Uri"]);

        public string Title => (string)Data["Title"];

        public string Number => (string)Data["Number"];

        public string Extension => (string)Data["Extension"];

        public string WebURL => (string)Data["WebURL"];

        public string DocumentStatus => (string)Data["DocumentStatus"];

        public bool IsElectronic => (bool?)Data["IsElectronic"] ?? false;

        public bool IsContainer => (bool?)Data["IsContainer"] ?? false;

        public int RevisionNumber => (int?)Data["RevisionNumber"] ?? 0;

        public TrimDateTime DateCreated => new TrimDateTime((string)Data["DateCreated"]);

        public TrimDateTime DateModified => new TrimDateTime((string)Data["DateModified"]);

        public TrimDateTime LastUpdatedOn => new TrimDateTime((string)Data["LastUpdatedOn"]);

        public TrimDateTime DateFinalized => new TrimDateTime((string)Data["DateFinalized"]);

        public RecordType RecordType => Data["RecordType"] is JValue uri ? new RecordType(Database.Find("RecordTypes", "Uri", uri)) : null;

        public Location Creator => LocationOf("Creator");

        public Location Author => LocationOf("Author");

        public Location CheckedOutTo => LocationOf("CheckedOutTo");

        public Location CheckedInBy => LocationOf("CheckedInBy");

        public Record Container => RecordOf("Container");

        public Record LastPartRecord => RecordOf("LastPartRecord");

        /// <summary>
        /// Gets the Location that the record holds under the property's name.
        /// </summary>
        public object GetProperty(PropertyIds propertyId)
        {
            return LocationOf(propertyId.ToString());
        }

        public UserFieldValue GetFieldValue(FieldDefinition fieldDefinition)
        {
            return new UserFieldValue(fieldDefinition.Format, Data["Fields"]?[fieldDefinition.Name]);
        }

        private Location LocationOf(string key)
        {
            return Data[key] is JValue uri ? new Location(Database.Find("Locations", "Uri", uri)) : null;
        }

        private Record RecordOf(string key)
        {
            return Data[key] is JValue uri ? new Record(Database, Database.Find("Records", "Uri", uri)) : null;
        }
    }

    public class TrimURI
    {
        public TrimURI(long value)
        {
            Value = value;
        }

        public long Value { get; }
    }

    public class RecordType
    {
        internal RecordType(JObject data)
        {
            Uri = new TrimURI((long)data["Uri"]);
            Name = (string)data["Name"];
        }

        public TrimURI Uri { get; }

        public string Name { get; }
    }

    public class Location
    {
        internal Location(JObject data)
        {
            Uri = new TrimURI((long)data["Uri"]);
            FormattedName = (string)data["FormattedName"];
        }

        public TrimURI Uri { get; }

        public string FormattedName { get; }
    }

    /// <summary>
    /// A date read as yyyy-MM-ddTHH:mm:ss.fffffff, or yyyy-MM-dd with its time clear; a date left out is clear.
    /// </summary>
    public class TrimDateTime
    {
        private readonly DateTime _value;

        internal TrimDateTime(string value)
        {
            IsClear = value == null;
            IsTimeClear = value?.Length == "yyyy-MM-dd".Length;
            if (!IsClear)
            {
                _value = DateTime.ParseExact(value, new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.fffffff" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
        }

        public bool IsClear { get; }

        public bool IsTimeClear { get; }

        public DateTime ToDateTime()
        {
            return _value;
        }
    }
}
