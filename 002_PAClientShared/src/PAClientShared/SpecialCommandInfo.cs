/*
 * Result of a special command: whether it was processed, and a message for the user.
 */
using MessagesPCL;
using SQLite;
using Newtonsoft.Json;

namespace PAClientShared
{
    public class SpecialCommandInfo
    {
        public bool DidProcess;
        public string EndUserMessage = string.Empty;
    }

}
