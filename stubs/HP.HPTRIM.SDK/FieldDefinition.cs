// Stand-in for HP Records Manager's .NET SDK (HP.HPTRIM.SDK): user-defined fields, defined in the data
// file's FieldDefinitions and valued in each record's Fields.
using System;
using Newtonsoft.Json.Linq;

namespace HP.HPTRIM.SDK
{
    public class FieldDefinition
    {
        public FieldDefinition(Database database, string name)
        {
            var data = database.Find("FieldDefinitions", "Name", name);
            Name = name;
            SearchClause = (string)data["SearchClause"];
            Format = (string)data["Format"];
        }

        internal string Name { get; }

        internal string Format { get; }

        public string SearchClause { get; }
    }

    /// <summary>
    /// A field's value, typed by its definition's Format; a value left out is that format's empty value.
    /// </summary>
    public class UserFieldValue
    {
        private readonly string _format;
        private readonly JToken _value;

        internal UserFieldValue(string format, JToken value)
        {
            _format = format;
            _value = value;
        }

        public bool IsInt() => _format == "Number";

        public bool IsLong() => _format == "BigNumber";

        public bool IsString() => _format == "String";

        public bool IsDate() => _format == "Datetime";

        public int AsInt() => (int?)_value ?? 0;

        public long AsLong() => (long?)_value ?? 0;

        public string AsString() => (string)_value ?? "";

        public TrimDateTime AsDate() => new TrimDateTime((string)_value);
    }
}
