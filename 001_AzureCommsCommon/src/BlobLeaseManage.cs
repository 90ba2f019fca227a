using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MessagesPCL;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace AzureCommsCommon
{
    /// <summary>
    /// A blob together with the lease held on it. An empty LeaseID means no lease condition.
    /// </summary>
    public class BlobWithLease
    {
        public string LeaseID;
        public CloudBlockBlob Blob;
    }

    /// <summary>
    /// Holds the blob leases this client took, keyed by remote file name, until they are released.
    /// </summary>
    public class BlobLeaseManage
    {
        private const int LEASE_SECONDS = 20;
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger("BlobLeaseManage"); } return m_log; } }

        private Dictionary<string, BlobWithLease> m_leases = new Dictionary<string, BlobWithLease>();

        /// <summary>
        /// Result is true once the lease is held. A missing blob answers StringData1 = "BLOB_NO_EXIST".
        /// </summary>
        public async Task<dtoResult> AcquireLease(CloudBlockBlob blob, string remoteFileName)
        {
            dtoResult dto = new dtoResult();
            try
            {
                string leaseID = await blob.AcquireLeaseAsync(TimeSpan.FromSeconds(LEASE_SECONDS), null);
                lock (m_leases)
                {
                    m_leases[remoteFileName] = new BlobWithLease { LeaseID = leaseID, Blob = blob };
                }
                dto.Result = true;
            }
            catch (StorageException e)
            {
                if (e.RequestInformation != null && e.RequestInformation.HttpStatusCode == 404)
                    dto.StringData1 = "BLOB_NO_EXIST";
                dto.MessageText = e.Message;
                dto.ThrownException = e;
                log.InfoFormat("AcquireLease {0} failed: {1}", remoteFileName, e.Message);
            }
            return dto;
        }

        public async Task<bool> ReleaseLease(string remoteFileName)
        {
            BlobWithLease bwl;
            lock (m_leases)
            {
                if (!m_leases.TryGetValue(remoteFileName, out bwl))
                    return false;
                m_leases.Remove(remoteFileName);
            }
            await bwl.Blob.ReleaseLeaseAsync(AccessCondition.GenerateLeaseCondition(bwl.LeaseID));
            return true;
        }

        public BlobWithLease GetBlobWithLease(string remoteFileName)
        {
            lock (m_leases)
            {
                BlobWithLease bwl;
                m_leases.TryGetValue(remoteFileName, out bwl);
                return bwl;
            }
        }
    }
}
