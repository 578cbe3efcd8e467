/*
 * Exposes record-database queries to COM callers as JSON strings. Connect only stores the database
 * id, the workgroup server and a comma-separated list of command names, so it must come before
 * either sync method. SyncContainer opens one shared Database in _db on first use and pages
 * through a record search. It keeps the enumerator between calls, so a request for the next batch
 * of the same query continues where the last one stopped. SyncDocument opens its own short-lived
 * Database for a single record. Both build each record's JSON through AddRecordToResults, which
 * relies on the static JSON helpers below it.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Runtime.InteropServices;
using HP.HPTRIM.SDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ROAMHPRMDotNet
{
    /// <summary>
    /// Provides low-level access to the HP Records Manager
    /// </summary>
    [ComVisible(true)]
    [Guid("41090D6E-4687-474E-A18B-8B629F775E92")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ROAMHPRMDotNetAccess : IROAMHPRMDotNetAccess
    {
        /// <summary>
        /// Connection shared by SyncContainer calls: opened on first use and released by Dispose.
        /// SyncDocument never touches it.
        /// </summary>
        private Database _db;

        private string _dbId;
        private string _dbWorkGroupServerName;
        /// <summary>
        /// Live enumerator over the current container search. It is reset to null when a batch
        /// reaches the end of the results, which forces the next call to run a new search.
        /// </summary>
        private IEnumerator _searchResults;
        /// <summary>
        /// Raw comma-separated command names from Connect, re-split and re-checked for every record
        /// in AddRecordToResults.
        /// </summary>
        private string _commandIds;
        /// <summary>
        /// Query that produced _searchResults; a call with a different query starts a new search
        /// instead of continuing the old one.
        /// </summary>
        private string _currentContainerQuery;

        /// <summary>
        /// Performs no I/O, so bad settings only surface when a sync method first connects.
        /// </summary>
        public void Connect(string dbId, string dbWorkGroupServerName, string commandIdsToTest)
        { 
            _commandIds = commandIdsToTest;
            _dbId = dbId;
            _dbWorkGroupServerName = dbWorkGroupServerName;
        }

        public string SyncContainer(string containerQuery, long startPosition, long batchsize)
        {
            // The connection is created lazily here, so the cost of connecting falls on the first
            // batch and later batches reuse it.
            if (_db == null)
            {
                _db = new Database { Id = _dbId, WorkgroupServerName = _dbWorkGroupServerName };
                _db.Connect();
            }

            // A new search is built when nothing is cached, when position 1 is requested or when
            // the query changed. Otherwise startPosition is ignored and reading continues from the
            // enumerator, so batches must be requested in order. Example with batch size 50: a
            // call at 1 returns items 1–50, and a call at 51 with the same query reuses the
            // enumerator and returns 51–100.
            if (_searchResults == null || startPosition == 1 || _currentContainerQuery != containerQuery)
            {
                var recordSearch = new TrimMainObjectSearch(_db, BaseObjectTypes.Record);
                recordSearch.SetSearchString(containerQuery);
                recordSearch.SetSortString("updated-"); // 'Updated' in HPRM = 'LastUpdatedOn' in Meridio
                if (startPosition > 1)
                {
                    // Only used when the search is rebuilt. For example, startPosition 101 gives
                    // SkipCount 100, so the first record returned is the 101st.
                    recordSearch.SkipCount = startPosition - 1; // Start positions are 1, 2, 3, SkipCount is 0 based
                }
                // Cache the search and position in the search so that next and subsequent batches
                // can be retrieved relatively quickly
                _searchResults = recordSearch.GetEnumerator();
            }

            _currentContainerQuery = containerQuery;
            var results = new JArray();
            long resultsAdded = 0;
            bool hasMoreItems = false;

            // Consumes the cached enumerator, so each record is returned at most once per search.
            while (_searchResults.MoveNext())
            {
                // Add the items to the results array
                var recordResult = _searchResults.Current as Record;
                AddRecordToResults(results, recordResult, _db);

                resultsAdded++;
                // HasMoreItems becomes true whenever the batch fills, even if that record was the
                // last one. For example, 100 records with a batch size of 50 give true on the
                // second call, and a third call returns an empty array with false. A batchsize of
                // zero or less never matches resultsAdded, which is at least 1, so the loop drains
                // the whole remaining search.
                if (batchsize == resultsAdded)
                {
                    hasMoreItems = true; // There could be more items to come
                    break;
                }
            }

            if (hasMoreItems == false)
            {
                // After this the next call always starts a fresh search, even for the same query
                // and position.
                _searchResults = null; // Clear cache is there are no more items 
            }

            // Output shape: {"Results":[...], "HasMoreItems":bool}.
            var myRoot = new JObject { ["Results"] = results, ["HasMoreItems"] = hasMoreItems };
            return JsonConvert.SerializeObject(myRoot);
        }

        /// <summary>
        /// Gets the results in JSON for the specified record or document.
        /// </summary>
        /// <param name="recordUri">The record or document to describe.</param>
        /// <returns>The results in JSON format.</returns>
        public string SyncDocument(long recordUri)
        {
            // Create a Database object and connect to it
            using (var db = new Database()) // Creates the Database object
            {
                // Reads the settings stored by Connect. This connection belongs to the using block
                // and is disposed when the method returns.
                db.Id = _dbId;
                db.WorkgroupServerName = _dbWorkGroupServerName;
                db.Connect(); // Connects to the database

                // Create a TrimURI object based on the Record or document URI
                var recordHpUri = new TrimURI(recordUri); // Creates the Record URI in the CM database
                // Built straight from the numeric uri.
                var myRecord = new Record(db, recordHpUri); // Creates the Record

                var results = new JArray();
                AddRecordToResults(results, myRecord, db);

                // HasMoreItems is always false because exactly one record is described.
                var myRoot = new JObject { ["Results"] = results, ["HasMoreItems"] = false };
                return JsonConvert.SerializeObject(myRoot);
            }
        }

        /// <summary>
        /// Add a record to the results
        /// </summary>
        /// <param name="results"></param>
        /// <param name="record"></param>
        /// <param name="db"></param>
        private void AddRecordToResults(JArray results, Record record, Database db)
        {
            // Builds one JSON object for the record and appends it to results. Each property sits
            // in its own empty catch, so one that throws is simply left out while the rest are
            // still written. A missing key therefore means the read failed or the helper skipped a
            // null value.
            var resultObj = new JObject();

            // Not wrapped in try/catch, so a failure here propagates and aborts the whole
            // SyncContainer batch or SyncDocument call.
            JProperty uri = new JProperty("Uri", record.Uri.Value);
            resultObj.Add(uri);

            // Add title
            try
            {
                CreateJSONValueProperty("RecordTitle", record.Title, ref resultObj);
            }
            catch
            {
            }

            // Add updated
            try
            {
                CreateJSONDateProperty("DateLastUpdated", record.LastUpdatedOn, ref resultObj);
            }
            catch
            {
            }
            try
            { 
                CreateJSONDateProperty("RecordDateModified", record.DateModified, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONDateProperty("RecordDateCreated", record.DateCreated, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONValueProperty("RecordIsElectronic", record.IsElectronic, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONValueProperty("RecordIsContainer", record.IsContainer, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONValueProperty("Url", record.WebURL, ref resultObj);
            }
            catch
            {
            }
            try
            { 
                CreateJSONValueProperty("RecordExtension", record.Extension, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONRecordTypeProperty("RecordRecordType", record.RecordType, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONLocationProperty("RecordCreator", record.Creator, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONLocationProperty("RecordAuthor", record.Author, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONValueProperty("RecordRevisionNumber", record.RevisionNumber, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONRecordProperty("RecordLastPartRecord", record.LastPartRecord, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONValueProperty("RecordNumber", record.Number, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONLocationProperty("RecordCheckedOutTo", record.CheckedOutTo, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONLocationProperty("RecordCheckedInBy", record.CheckedInBy, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONDateProperty("RecordDateFinalized", record.DateFinalized, ref resultObj);
            }
            catch
            {
            }
            try
            {
                CreateJSONValueProperty("RecordDocumentStatus", record.DocumentStatus, ref resultObj);
            }
            catch
            {
            }

            // Use the HP.HPTRIM.SDK.PropertyIds.LastUpdatedBy to avoid 'Not yet implemented in C# Object Model: RecordProperties.LastUpdatedBy'
            try
            {
                // If GetProperty returns something other than a Location, the cast throws and the
                // LastUpdatedBy key is omitted.
                CreateJSONLocationProperty("LastUpdatedBy", (Location)record.GetProperty(PropertyIds.LastUpdatedBy), ref resultObj);
            }
            catch
            {
            }

            try
            {
                CreateJSONRecordProperty("RecordContainer", record.Container, ref resultObj);
            }
            catch
            {
            }

            // Set only after the first field is added. If that first lookup throws, no Fields key
            // is written at all. If a later field throws, Fields is still written with the fields
            // gathered so far, and the remaining ones are skipped.
            bool hasRecordFields = false;
            var recordFields = new JObject();

            // Add the 'Fields'
            try
            {
                // Iterate and list only the Meridio specified fields
                AddUserDefinedFieldValue(record, "Meridio Object ID", ref recordFields);
                hasRecordFields = true;
                AddUserDefinedFieldValue(record, "BCC", ref recordFields);
                AddUserDefinedFieldValue(record, "CC", ref recordFields);
                AddUserDefinedFieldValue(record, "From", ref recordFields);
                AddUserDefinedFieldValue(record, "Receipt Date", ref recordFields);
                AddUserDefinedFieldValue(record, "Sent on behalf of", ref recordFields);
                AddUserDefinedFieldValue(record, "To", ref recordFields);
                AddUserDefinedFieldValue(record, "Transmission Date", ref recordFields);
            }
            catch
            {
                // User defined fields are not registered
            }
            if (hasRecordFields)
            {
                JProperty fields = new JProperty("Fields", recordFields);
                resultObj.Add(fields);
            }

            // Add the EnabledComands
            if (string.IsNullOrEmpty(_commandIds) == false)
            {
                // Each name is parsed case-insensitively against CommandIds. Unknown names, and
                // commands whose check throws, are dropped silently. Enabled ones are echoed in
                // the caller's own spelling, not the enum's.
                var commandIds = _commandIds.Split(',');

                var enabledCommandIds = new JArray();
                foreach (string commandIdStr in commandIds)
                {
                    try
                    {
                        var commandId = (CommandIds)Enum.Parse(typeof(CommandIds), commandIdStr, true);
                        var commandDef = new CommandDef(commandId, db);
                        if (commandDef.IsEnabled(record))
                        {
                            enabledCommandIds.Add(commandIdStr); // Use the string version of 'commandId'
                        }
                    }
                    catch
                    {
                        // Error reading the command, ignore
                    }
                }
                // Written, possibly as an empty array, whenever any command names were configured;
                // otherwise the key is absent.
                var enabled = new JProperty("EnabledCommandIds", enabledCommandIds);
                resultObj.Add(enabled);
            }

            results.Add(resultObj);
        }

        /// <summary>
        /// Releases only the shared SyncContainer connection; SyncDocument connections are disposed
        /// where they are created.
        /// </summary>
        public void Dispose()
        {
            if (_db != null)
            {
                _db.Dispose();
            }
        }

        /// <summary>
        /// The string, bool and int overloads all wrap the value as {"Value": value} under
        /// propertyName; the compiler picks the overload from the SDK property's type.
        /// </summary>
        private static void CreateJSONValueProperty(string propertyName, string value, ref JObject resultObj)
        {
            var jsonObj = new JObject();
            jsonObj["Value"] = value;
            JProperty valueProperty = new JProperty(propertyName, jsonObj);
            resultObj.Add(valueProperty);
        }

        private static void CreateJSONValueProperty(string propertyName, bool value, ref JObject resultObj)
        {
            var jsonObj = new JObject();
            jsonObj["Value"] = value;
            JProperty valueProperty = new JProperty(propertyName, jsonObj);
            resultObj.Add(valueProperty);
        }

        private static void CreateJSONValueProperty(string propertyName, int value, ref JObject resultObj)
        {
            var jsonObj = new JObject();
            jsonObj["Value"] = value;
            JProperty valueProperty = new JProperty(propertyName, jsonObj);
            resultObj.Add(valueProperty);
        }

        /// <summary>
        /// A null date adds nothing. A cleared date keeps its IsClear and IsTimeClear flags but
        /// gets no DateTime key.
        /// </summary>
        private static void CreateJSONDateProperty(string propertyName, TrimDateTime value, ref JObject resultObj)
        {
            if (value != null)
            {
                var jsonObj = new JObject();
                jsonObj["IsClear"] = value.IsClear;
                jsonObj["IsTimeClear"] = value.IsTimeClear;
                var dt = value.ToDateTime();
                if (value.IsClear == false)
                {
                    // ISO Date
                    // 2017-02-02T11:09:03.2931808Z (string)"2018-04-11T16:38:00.0000000" "yyyy-MM-ddTHH:mm:ss.sssssssZ"
                    jsonObj["DateTime"] = GenerateDateString(dt); // 7 decimal places
                }
                JProperty valueProperty = new JProperty(propertyName, jsonObj);
                resultObj.Add(valueProperty);
            }
        }

        /// <summary>
        /// Builds the string by hand to always get a 7-digit fraction. Ticks % TicksPerSecond is
        /// the sub-second part in 100 ns units, so 2931808 renders as ".2931808". The Z suffix is
        /// appended without converting dt, whatever its Kind.
        /// </summary>
        private static string GenerateDateString(DateTime dt)
        {
            return $"{dt.Year:0000}-{dt.Month:00}-{dt.Day:00}T{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}.{dt.Ticks % TimeSpan.TicksPerSecond:0000000}Z";
        }

        /// <summary>
        /// Writes {"TrimType":"RecordType","RecordTypeName":{"Value":name},"Uri":n}; a null record
        /// type adds nothing.
        /// </summary>
        private static void CreateJSONRecordTypeProperty(string propertyName, RecordType value, ref JObject resultObj)
        {
            if (value != null)
            {
                var jsonObj = new JObject();
                jsonObj["TrimType"] = "RecordType";
                var jsonName = new JObject();
                jsonName["Value"] = value.Name;
                jsonObj["RecordTypeName"] = jsonName;
                jsonObj["Uri"] = value.Uri.Value;
                JProperty valueProperty = new JProperty(propertyName, jsonObj);
                resultObj.Add(valueProperty);
            }
        }

        /// <summary>
        /// Same shape as the record-type helper, with the formatted name under
        /// LocationFormattedName; a null location adds nothing.
        /// </summary>
        private static void CreateJSONLocationProperty(string propertyName, Location value, ref JObject resultObj)
        {
            if (value != null)
            {
                var jsonObj = new JObject();
                jsonObj["TrimType"] = "Location";
                JObject jsonName = new JObject();
                jsonName["Value"] = value.FormattedName;
                jsonObj["LocationFormattedName"] = jsonName;
                jsonObj["Uri"] = value.Uri.Value;
                JProperty valueProperty = new JProperty(propertyName, jsonObj);
                resultObj.Add(valueProperty);
            }
        }

        /// <summary>
        /// Describes a related record by uri and title, tagged with the lowercase TrimType
        /// "record"; null adds nothing.
        /// </summary>
        private static void CreateJSONRecordProperty(string propertyName, Record value, ref JObject resultObj)
        {
            if (value != null)
            {
                var jsonObj = new JObject();
                jsonObj["TrimType"] = "record";
                jsonObj["Uri"] = value.Uri.Value;
                var jsonTitle = new JObject();
                jsonTitle["Value"] = value.Title;
                jsonObj["RecordTitle"] = jsonTitle;
                JProperty valueProperty = new JProperty(propertyName, jsonObj);
                resultObj.Add(valueProperty);
            }
        }

        /// <summary>
        /// Like CreateJSONRecordProperty but with only the uri, no title.
        /// </summary>
        private static void CreateJSONUDF(string propertyName, Record value, ref JObject resultObj)
        {
            if (value != null)
            {
                var jsonObj = new JObject();
                jsonObj["TrimType"] = "record";
                jsonObj["Uri"] = value.Uri.Value;
                JProperty valueProperty = new JProperty(propertyName, jsonObj);
                resultObj.Add(valueProperty);
            }
        }

        // {"_":{"HPTRIM.ServiceAPI.Model.RMUIControlType":"Text","TrimProperty`1[[System.Int32, mscorlib]]":{"__type":"HP.HPTRIM.ServiceModel.TrimProperty`1[[System.Int32, mscorlib]], HP.HPTRIM.ServiceAPI.Model","Value":123}}}

        private static void AddUDFValue(string fieldId, UserFieldValue ufv, JObject fields)
        {
            // Picks a __type tag from the value's kind. Int and long values share the same Int32
            // tag, while Value holds whichever number the value has. Strings and dates have their
            // own tags, and dates use the same clear-flag rules as CreateJSONDateProperty.
            var userField = new JObject();
            // '__type' is an implementation detail of the client who uses the JSON, it is constant for each type of property
            if (ufv.IsInt() || ufv.IsLong())
            {
                userField["__type"] = "HP.HPTRIM.ServiceModel.TrimProperty`1[[System.Int32, mscorlib]], HP.HPTRIM.ServiceAPI.Model";
                userField["Value"] = ufv.IsInt() ? ufv.AsInt() : ufv.AsLong();
            }
            else if (ufv.IsString())
            {
                userField["__type"] = "HP.HPTRIM.ServiceModel.TrimStringProperty, HP.HPTRIM.ServiceAPI.Model";
                userField["Value"] = ufv.AsString();
            }
            else if (ufv.IsDate())
            {
                userField["__type"] = "HP.HPTRIM.ServiceModel.TrimDateTime, HP.HPTRIM.ServiceAPI.Model";
                var dateValue = ufv.AsDate();
                userField["IsClear"] = dateValue.IsClear;
                userField["IsTimeClear"] = dateValue.IsTimeClear;
                var dt = dateValue.ToDateTime();
                if (dateValue.IsClear == false)
                {
                    // ISO Date
                    // 2017-02-02T11:09:03.2931808Z (string)"2018-04-11T16:38:00.0000000" "yyyy-MM-ddTHH:mm:ss.sssssssZ"
                    userField["DateTime"] = GenerateDateString(dt); // Full 7 decimal places
                }
            }
            else
            {
                // Any other kind throws with the field id as message; AddRecordToResults catches
                // this, which ends the Fields block at this field.
                throw new InvalidOperationException(fieldId);
            }
            // Set by key, so a repeated fieldId overwrites the earlier entry.
            fields[fieldId] = userField;
        }

        /// <summary>
        /// Looks up the field definition by display name in the record's own database and reads its
        /// value. It stores the value under the definition's SearchClause rather than the name. Any
        /// exception propagates to the caller's catch in AddRecordToResults.
        /// </summary>
        private void AddUserDefinedFieldValue(Record record, string fieldDefName, ref JObject fields)
        {
            var fieldDef = new FieldDefinition(record.Database, fieldDefName);
            var userField = record.GetFieldValue(fieldDef);
            AddUDFValue(fieldDef.SearchClause, userField, fields);
        }
    }
}
