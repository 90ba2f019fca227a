using System.Collections.Generic;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Services the platform app provides to the shared core, set into
    /// ClientShared.PlatformSpecificHandler before Bootstrap.
    /// </summary>
    public interface IPlatformSpecific
    {
        ApplicationState CurrentState();

        DevicePlatform GetPlatform();

        PlatformCapability GetPlatformCapabilities();

        string GetDeviceIdentifierOfSomeSort();

        /// <summary>
        /// Makes a new RSA key pair as XML strings; false when it could not.
        /// </summary>
        bool GenerateRSAKeys(out string privateKey, out string publicKey);

        /// <summary>
        /// Extra platform files the temp-file cleanup should delete.
        /// </summary>
        IEnumerable<string> FilesToDelete();

        void ShowToastNotification(PaQueryResultEntry entry);

        void HideToast(string msgID);

        string EnhanceMarkup(string markupText);

        void MsgAffectedByAddUpdate(string msgAffected);

        /// <summary>
        /// Path of the thumbnail (thumbnail true) or avatar image for these image bytes.
        /// </summary>
        string GetFilePathForThumbnail(byte[] imageBytes, bool thumbnail);

        /// <summary>
        /// Path the UI uses for a named image file, as thumbnail or full size.
        /// </summary>
        string GetThumbnailPlatformPathForImageFile(string imageFile, bool thumbnail);

        string GetAvatarPathForMasterProfile(MasterProfileSettings master);

        string GetMD5ImagePath(string mpfID, FendaDorHost host);
    }
}
