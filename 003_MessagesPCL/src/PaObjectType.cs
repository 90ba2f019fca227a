/*
 * Tags kinds of object with explicit numeric codes and string labels. The kinds range from
 * contexts such as circle, channel and document to folders, files, file maps and comment types.
 */
namespace MessagesPCL
{
    public enum PaObjectType
    {
        [StringValue("ContextIndeterminate")]
        ContextIndeterminate = 0,

        /// <summary>
        /// ContextIndeterminate is zero and therefore the default. ContextNotSet is 4, breaking the
        /// step of ten the other members follow up to 140.
        /// </summary>
        [StringValue("ContextNotSet")]
        ContextNotSet = 4,

        [StringValue("ContextCircle")]
        ContextCircle = 10,

        [StringValue("ContextChannel")]
        ContextChannel = 20,

        [StringValue("ContextDocument")]
        ContextDocument = 30,

        [StringValue("ContextDocumentComment")]
        ContextDocumentComment = 40,

        [StringValue("ContextChannelMessage")]
        ContextChannelMessage = 50,

        [StringValue("Folder")]
        Folder = 60,

        [StringValue("File")]
        File = 70,

        [StringValue("FileMap")]
        FileMap = 80,

        [StringValue("SharedDocumentsContainer")]
        SharedDocumentsContainer = 90,

        [StringValue("POSTPIECEOFCONTENT")]
        POSTPIECEOFCONTENT = 100,

        [StringValue("IMAGECOMMENT")]
        IMAGECOMMENT = 110,

        [StringValue("COMMENT_POST")]
        COMMENT_POST = 120,

        [StringValue("EmbeddedFileRev")]
        EmbeddedFileRev = 130,

        [StringValue("SharedFileDetails")]
        SharedFileDetails = 140,
    }
}
