using System.IO;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// File names of the images the app ships with, and where the platform keeps them.
    /// </summary>
    public static class WellKnownImages
    {
        public const string DEFAULT_IMAGE = "default_image.png";
        public const string DEFAULT_USER_ACTIVE = "default_user_active.png";
        public const string EMPTY_IMAGE = "empty_image.png";
        public const string EVERYONE_IMAGE = "everyone.png";
        public const string OWNER_IMAGE = "owner.png";
        public const string ROBOT_PERSON_IMAGE = "robot_person.png";

        private const string CIRCLE_IMAGE = "circle.png";
        private const string TOPIC_IMAGE = "topic.png";
        private const string DOCUMENT_IMAGE = "document.png";
        private const string DOCUMENT_COMMENT_IMAGE = "document_comment.png";
        private const string TOPIC_MESSAGE_IMAGE = "topic_message.png";

        /// <summary>
        /// Image file name for an object type, matching the types PaObjectTypeUiInfo describes.
        /// Types without a description get an empty string.
        /// </summary>
        public static string GetImageForPaObjectType(PaObjectType t)
        {
            string image = string.Empty;
            switch (t)
            {
                case PaObjectType.ContextCircle:
                    image = CIRCLE_IMAGE;
                    break;
                case PaObjectType.ContextChannel:
                    image = TOPIC_IMAGE;
                    break;
                case PaObjectType.ContextDocument:
                    image = DOCUMENT_IMAGE;
                    break;
                case PaObjectType.ContextDocumentComment:
                    image = DOCUMENT_COMMENT_IMAGE;
                    break;
                case PaObjectType.ContextChannelMessage:
                    image = TOPIC_MESSAGE_IMAGE;
                    break;
                default:
                    break;
            }
            return image;
        }

        /// <summary>
        /// The path the platform's UI uses for the thumbnail of one of the images above.
        /// </summary>
        public static string GetPlatformSpecificThumbnailImageMD5PathForFileName(string fileName)
        {
            return ClientShared.Instance.PlatformSpecificHandler.GetThumbnailPlatformPathForImageFile(fileName, true);
        }

        /// <summary>
        /// The same thumbnail as an absolute path on disk, for reading the file.
        /// </summary>
        public static string GetPlatformSpecificFullPathToThumbnailImageMD5ForFileName(string fileName)
        {
            return Path.GetFullPath(GetPlatformSpecificThumbnailImageMD5PathForFileName(fileName));
        }
    }
}
