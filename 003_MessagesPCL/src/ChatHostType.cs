namespace MessagesPCL
{
    /// <summary>
    /// The integer values identify the host kind between components; keep them fixed.
    /// </summary>
    public enum ChatHostType
    {
        ChatHostTypeChannelMessaging = 1,                //msgswithuserid
        ChatHostTypeDocCommenting = 2,              //comments at page level (rct = "docs"), eg just bottom section of screen
        ChatHostTypeFileLevelCommenting = 3,        //comments at directory level, not in the document, but with an attac
        WorkSpace = 4,
        Whiteboard = 5

    }


}
