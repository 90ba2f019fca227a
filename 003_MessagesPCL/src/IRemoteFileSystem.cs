using MessagesPCL;
using PAClientShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MessagesPCL
{
    /// <summary>
    /// Members are single bits combined with OR, so each new member needs the next power of two (4,
    /// 8, ...), and None = 0 means no bit is set.
    /// </summary>
    [Flags]
    public enum PlatformCapability
    {
        [StringValue("No capability")]
        None = 0,

        [StringValue("Can indicate selective download")]
        SelectiveDownloadAware = 1,

        [StringValue("Something Else")]
        SomethingElse = 2,
    }

    /// <summary>
    /// A remote file system manages communication with remote document storage.
    /// </summary>
    public interface IRemoteFileSystem
    {
        /// <summary>
        /// Task wrapped initialization function can be awaited
        /// </summary>
        /// <param name="appFolder">relative place to put data files</param>
        /// <param name="userID">user id</param>
        /// <param name="circleName">circle name</param>
        Task Initialize(string appFolder, string userID, string circleName, string userPublicKey, 
                        string circlePublicKey, string customerID, string customerToken, 
                        bool callEnsureSASKeys);

        /// <summary>
        /// Should be called when user is finished with the subsystem
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Retrieve a list of files from the remote service. 
        /// </summary>
        /// <param name="prefixFilter"></param>
        /// <returns>List of FileDetails objects</returns>
        Task<List<FileDetails>> GetFileList(string prefixFilter);

        /// <summary>
        /// Starts a download which is done via a function that calls back once per download. 
        /// The figures are then aggregated on the other side to represent the total download progress.
        /// </summary>
        /// <param name="remoteFileName">name of the remote file to download</param>
        /// <param name="fmapIDForDownloadProgressTracking">id to track download progress</param>
        /// <returns>result of the download</returns>
        Task<dtoResult> DownloadFile(
            string remoteFileName, string fmapIDForDownloadProgressTracking);

        /// <summary>
        /// Uploads a file from local to remote storage - no lease required.
        /// </summary>
        /// <param name="sourceFileName">local source file to send</param>
        /// <param name="remoteFileName">remote name of file</param>
        /// <returns>true on success</returns>
        /// <remarks>
        /// Client would currently have to interact with the lease function in order to retrieve and upload this file.
        /// </remarks>
        Task<bool> UploadFile(string sourceFileName, string remoteFileName);

        /// <summary>
        /// Renames a remote file. This can't be accomplished with the lease functions, you need to move it/copy it/rename it.
        /// </summary>
        /// <param name="remoteFromFileName">file to rename</param>
        /// <param name="remoteToFileName">new name to give to file</param>
        /// <returns>true on success</returns>
        /// <remarks>
        /// This is not safe in the sense that it obviously can not be accounted for by the upload lease.
        /// </remarks>
        Task<bool> RenameFile(string remoteFromFileName, string remoteToFileName);

        /// <summary>
        /// Deletes a remote file - no lease required
        /// </summary>
        /// <param name="fileName">remote file</param>
        /// <returns>true on success</returns>
        Task<bool> DeleteFile(string fileName);

        /// <summary>
        /// Retrieves a lease for a 20 second interval 
        /// </summary>
        /// <param name="remoteFileName">target file</param>
        /// <returns>result of the lease request</returns>
        Task<dtoResult> GetLease(string remoteFileName);

        /// <summary>
        /// Immediately releases a lease - if not done within the 20 second interval 
        /// then the lease will automatically expire.
        /// </summary>
        /// <param name="remoteFileName"></param>
        /// <returns></returns>
        Task<dtoResult> ReleaseLease(string remoteFileName);

        /// <summary>
        /// Downloads a file with a lease. 
        /// </summary>
        /// <param name="remoteFileName">file to retrieve</param>
        /// <returns>local file name</returns>
        Task<dtoResult> DownloadFileWithLease(string remoteFileName);

        /// <summary>
        /// Uploads a local file to remote storage, assumes that a lease is in place
        /// </summary>
        /// <param name="sourceFileName">source file</param>
        /// <param name="remoteFileName">remote name to store the target file in</param>
        /// <returns>result of the upload</returns>
        Task<dtoResult> UploadFileWithLease(string sourceFileName, string remoteFileName);

        /// <summary>
        /// Cancel current file operations (at this point probably related to downloading)
        /// </summary>

        void CancelActiveDownloads();

        /// <summary>
        /// Called to provision a new circle on remote storage
        /// </summary>
        /// <param name="settingsFile">Filename of settings previously deployed. Can be NULL.</param>
        /// <param name="createOrJoinCloudService">Handle to the create/join circle web service</param>
        /// <returns>Dto containing status and file name of required settings file if good</returns>
        dtoResult ProvisionAzureNewCircle(string settingsFile, IPAWebService createOrJoinCloudService);
    }
}
