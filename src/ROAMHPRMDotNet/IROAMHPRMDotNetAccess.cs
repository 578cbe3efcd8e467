/*
 * Declares the COM-visible contract for this library: store connection settings, sync a container
 * in batches or a single document as JSON, and release resources.
 */
using System.Runtime.InteropServices;

namespace ROAMHPRMDotNet
{
    [ComVisible(true)]
    [Guid("3F4E8C50-B277-4D77-B2CC-FC1D42871BF8")]
    public interface IROAMHPRMDotNetAccess
    {
        void Connect(string dbId, string dbWorkGroupServerName, string commandIdsToTest);
        string SyncContainer(string containerQuery, long startPosition, long batchsize);

        string SyncDocument(long recordUri);

        void Dispose();
    }
}
