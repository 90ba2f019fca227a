using System.Collections.Generic;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// The question-and-answer message types (the 2100s of MessageTypes).
    /// </summary>
    public static class QandAConstants
    {
        /// <summary>
        /// A new Q&amp;A message type must be listed here, or IsQAMsg returns false for it.
        /// </summary>
        private static readonly List<MessageTypes> QAMessageTypes = new List<MessageTypes>()
        {
            MessageTypes.Question, MessageTypes.QuestionComment, MessageTypes.QuestionAnswer,
            MessageTypes.Answer, MessageTypes.AnswerComment,
            MessageTypes.QuestionVoteUp, MessageTypes.QuestionVoteDown,
            MessageTypes.AnswerVoteUp, MessageTypes.AnswerVoteDown
        };

        public static bool IsQAMsg(MessageTypes mt)
        {
            return QAMessageTypes.Contains(mt);
        }
    }
}
