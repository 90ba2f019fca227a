using System;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Chat commands that are run on this device instead of being sent. A command is a markup
    /// text that starts with the command word (its StringValue, any case), followed by nothing
    /// or by whitespace and its arguments, e.g. "/udplogging on".
    /// </summary>
    public static class SpecialCommands
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(); } return m_log; } }

        public enum Commands
        {
            [StringValue("/udplogging")]
            SPECIAL_COMMAND_UDP_LOGGING = 1
        }

        /// <summary>
        /// Offers the markup to each command handler. DidProcess in the result tells the caller
        /// the markup was a command and must not be sent; EndUserMessage is the handler's answer.
        /// </summary>
        public static SpecialCommandInfo ProcessSpecialCommand(string markup, FendaDorHost host, string channelID)
        {
            var info = new SpecialCommandInfo();

            UdpTextSender.Instance.ProcessSpecialCommand(markup, info);

            if (info.DidProcess)
            {
                log.InfoFormat("{0} ran a special command in circle {1} topic {2}: {3}", EH.MethodName(), host.AppID, channelID, info.EndUserMessage);
            }
            return info;
        }

        /// <summary>
        /// True when the markup is the given command; args is then the trimmed text after the
        /// command word, empty when there is none.
        /// </summary>
        public static bool GetSpecialCommand(string markup, Commands cmd, out string args)
        {
            args = string.Empty;
            if (markup == null)
                return false;

            string text = markup.Trim();
            string word = StringEnum.GetStringValue(cmd);
            if (!text.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                return false;
            if (text.Length > word.Length && !char.IsWhiteSpace(text[word.Length]))
                return false;

            args = text.Substring(word.Length).Trim();
            return true;
        }
    }
}
