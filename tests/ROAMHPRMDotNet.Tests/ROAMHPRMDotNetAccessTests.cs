/*
 * These tests call the access class through its interface, against JSON databases. Each database
 * is either the sample folder beside the test binaries or a new temporary folder holding 45.json.
 * The class returns JSON strings, which the tests parse and check, batch by batch or one document
 * at a time. The connect helper always passes database id 45, which is why Write names its file
 * 45.json.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ROAMHPRMDotNet.Tests
{
    public class ROAMHPRMDotNetAccessTests
    {
        private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "workgroup");

        /// <summary>
        /// An empty command list is the default; the last test shows it leaves EnabledCommandIds
        /// out of the document.
        /// </summary>
        private static IROAMHPRMDotNetAccess Connect(string folder, string commandIds = "")
        {
            IROAMHPRMDotNetAccess access = new ROAMHPRMDotNetAccess();
            access.Connect("45", folder, commandIds);
            return access;
        }

        /// <summary>
        /// Writes the database 45.json into a folder of its own.
        /// </summary>
        private static string Write(string json)
        {
            // Each call makes a new, uniquely named folder, so tests that write data never share a
            // database.
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "45.json"), json);
            return folder;
        }

        private static JObject Parse(string json)
        {
            // With date parsing off, a value such as "2018-05-06T07:08:09.1234567Z" stays a
            // string, so the asserts compare the exact text the library wrote rather than a
            // reformatted DateTime.
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private static JObject Document(IROAMHPRMDotNetAccess access, long recordUri)
        {
            return (JObject)Parse(access.SyncDocument(recordUri))["Results"][0];
        }

        private static void AssertBatch(JObject batch, bool hasMoreItems, params long[] uris)
        {
            // The Uris must match in order as well as in count.
            Assert.Equal(uris, batch["Results"].Select(r => (long)r["Uri"]));
            Assert.Equal(hasMoreItems, (bool)batch["HasMoreItems"]);
        }

        [Fact]
        public void SyncContainerReturnsBatchesLastUpdatedFirst()
        {
            var access = Connect(Sample);

            // Start positions count from 1. Start 1 with size 2 gives the two most recently
            // updated, 102 then 101, with more to come. Start 3 gives only 103 and no more.
            AssertBatch(Parse(access.SyncContainer("container:100", 1, 2)), true, 102, 101);
            AssertBatch(Parse(access.SyncContainer("container:100", 3, 2)), false, 103);
            access.Dispose();
        }

        [Fact]
        public void SyncDocumentDescribesTheRecord()
        {
            var record = Document(Connect(Sample), 102);

            Assert.Equal("Acme price list", (string)record["RecordTitle"]["Value"]);
            Assert.Equal("2018/0001/2", (string)record["RecordNumber"]["Value"]);
            Assert.True((bool)record["RecordIsElectronic"]["Value"]);
            Assert.False((bool)record["RecordIsContainer"]["Value"]);
            Assert.Equal("Document", (string)record["RecordRecordType"]["RecordTypeName"]["Value"]);
            Assert.Equal("Smith, Anna", (string)record["RecordCheckedOutTo"]["LocationFormattedName"]["Value"]);
            Assert.Equal(100, (long)record["RecordContainer"]["Uri"]);
            Assert.Equal("2018-05-06T07:08:09.1234567Z", (string)record["DateLastUpdated"]["DateTime"]);
        }

        [Fact]
        public void FieldsAreKeyedBySearchClause()
        {
            var fields = Document(Connect(Sample), 101)["Fields"];

            Assert.Equal("HP.HPTRIM.ServiceModel.TrimProperty`1[[System.Int32, mscorlib]], HP.HPTRIM.ServiceAPI.Model", (string)fields["meridioobjectid"]["__type"]);
            Assert.Equal(4711, (int)fields["meridioobjectid"]["Value"]);
            Assert.Equal("HP.HPTRIM.ServiceModel.TrimStringProperty, HP.HPTRIM.ServiceAPI.Model", (string)fields["from"]["__type"]);
            Assert.Equal("Ben Jones", (string)fields["from"]["Value"]);
            Assert.Equal("HP.HPTRIM.ServiceModel.TrimDateTime, HP.HPTRIM.ServiceAPI.Model", (string)fields["transmissiondate"]["__type"]);
            Assert.Equal("2018-04-10T08:15:30.5000000Z", (string)fields["transmissiondate"]["DateTime"]);
        }

        [Fact]
        public void EnabledCommandIdsFollowTheOrderNamedAtConnect()
        {
            var record = Document(Connect(Sample, "RecDocFinal,RecCheckIn,RecCheckOut"), 101);

            // The order follows the list given at connect, not the enum. RecCheckIn is named but
            // missing from the result, so record 101 does not enable it.
            Assert.Equal(new[] { "RecDocFinal", "RecCheckOut" }, record["EnabledCommandIds"].Values<string>());
        }

        [Fact]
        public void NewSearchSkipsToStartPositionAndAFullBatchMayHaveMore()
        {
            var access = Connect(Write("{'Records':[{'Uri':1,'Container':8},{'Uri':2,'Container':8},{'Uri':3,'Container':9},{'Uri':4,'Container':9}]}"));

            // Container 8 holds records 1 and 2, so start 2 with size 1 returns record 2.
            // HasMoreItems is still true, although nothing follows, because the batch came back
            // full. Start 3 in container 9 finds nothing and gives false.
            AssertBatch(Parse(access.SyncContainer("container:8", 2, 1)), true, 2);
            AssertBatch(Parse(access.SyncContainer("container:9", 2, 1)), true, 4);
            AssertBatch(Parse(access.SyncContainer("container:9", 3, 1)), false);
        }

        [Fact]
        public void DatesLeftOutAreClearAndDatesAloneHaveTheirTimeClear()
        {
            var record = Document(Connect(Write("{'Records':[{'Uri':1,'DateCreated':'2018-05-06'}]}")), 1);

            Assert.True((bool)record["RecordDateFinalized"]["IsClear"]);
            Assert.Null(record["RecordDateFinalized"]["DateTime"]);
            Assert.True((bool)record["RecordDateCreated"]["IsTimeClear"]);
            // A date with no time comes back as midnight, written with a Z and seven fraction
            // digits.
            Assert.Equal("2018-05-06T00:00:00.0000000Z", (string)record["RecordDateCreated"]["DateTime"]);
        }

        [Fact]
        public void FieldsStopAtTheFirstFieldNotDefined()
        {
            var noDefinitions = Document(Connect(Write("{'Records':[{'Uri':1}]}")), 1);
            var fields = Document(Connect(Write("{'FieldDefinitions':[{'Name':'Meridio Object ID','SearchClause':'id','Format':'BigNumber'}],"
                + "'Records':[{'Uri':1,'Fields':{'Meridio Object ID':12345678901}}]}")), 1)["Fields"];

            Assert.Null(noDefinitions["Fields"]);
            // Output keys come from SearchClause ("id"), not the definition's Name. 12345678901 is
            // above the int limit of 2147483647, so the BigNumber format must be read as a long.
            Assert.Equal(new[] { "id" }, ((JObject)fields).Properties().Select(p => p.Name));
            Assert.Equal(12345678901, (long)fields["id"]["Value"]);
        }

        [Fact]
        public void UnknownCommandIdsAreIgnoredAndNoneGiveNoEnabledCommandIds()
        {
            var folder = Write("{'Records':[{'Uri':1,'EnabledCommands':['RecCheckIn']}]}");

            Assert.Equal(new[] { "RecCheckIn" }, Document(Connect(folder, "NoSuchCommand,RecCheckIn"), 1)["EnabledCommandIds"].Values<string>());
            // An unknown name is skipped without an error, and with no names at all the key is
            // absent rather than an empty array.
            Assert.Null(Document(Connect(folder), 1)["EnabledCommandIds"]);
        }

        [Fact]
        public void MissingDatabaseMakesTheCallsThrow()
        {
            var access = Connect(Directory.CreateTempSubdirectory().FullName);

            // Connect to an empty folder succeeds. The missing 45.json only surfaces when a sync
            // call tries to open it.
            Assert.Throws<FileNotFoundException>(() => access.SyncContainer("container:100", 1, 2));
            Assert.Throws<FileNotFoundException>(() => access.SyncDocument(101));
        }
    }
}
