using System;
using Newtonsoft.Json.Linq;

namespace ROAMHPRMDotNet.Example
{
    /// <summary>
    /// Calls the library as the migration tool does: syncs a container batch by batch, then one document,
    /// printing each JSON result on a line of its own.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: <dbId> <workgroupServerName> <commandIds> <containerQuery> <batchSize> <recordUri>");
                return 2;
            }

            IROAMHPRMDotNetAccess access = new ROAMHPRMDotNetAccess();
            access.Connect(args[0], args[1], args[2]);

            var batchSize = long.Parse(args[4]);
            // Start positions count from 1, so a batch size of 50 gives batches starting at 1, 51
            // and 101.
            long startPosition = 1;
            bool hasMoreItems;
            do
            {
                var batch = access.SyncContainer(args[3], startPosition, batchSize);
                Console.WriteLine(batch);
                // The loop ends on the result's HasMoreItems flag, not on an empty batch, so every
                // result must carry that flag.
                hasMoreItems = (bool)JObject.Parse(batch)["HasMoreItems"];
                startPosition += batchSize;
            }
            while (hasMoreItems);

            Console.WriteLine(access.SyncDocument(long.Parse(args[5])));
            access.Dispose();
            return 0;
        }
    }
}
