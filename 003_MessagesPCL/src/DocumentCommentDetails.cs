/*
 * Carries a comment ID with the commented text and its Start, Stop and Occurrence values. ToString
 * wraps that text in ->…<- so any surrounding spaces stay visible.
 */
using System;

namespace MessagesPCL
{
    public class DocumentCommentDetails
    {
        public const int INDETERMINATE = -1;
        public string TextCommentedOn { get; set; }
        public int Start { get; set; }
        public int Stop { get; set; }
        public int Occurrence { get; set; }
        public string CommentID { get; set; }

        public override String ToString()
        {
            return string.Format("TextCommentedOn:->{0}<-  Start:{1} Stop:{2} Occurrence:{3} CommentID:{4}",this.TextCommentedOn, Start,Stop,Occurrence,CommentID);
        }
    }
}
