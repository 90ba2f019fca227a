using System;

namespace MessagesPCL
{
    /// <summary>
    /// This class adds more context to the pa-object-type by giving the .Net client UI code (eg wpf circlemgr) a string to display.
    /// Call GetObjectTypeDescription's "string pot" parameter and get back text that can be displated in a UI.
    /// </summary>
    public static class PaObjectTypeUiInfo
    {
        /// <summary>
        /// Returns an empty string for indeterminate, unset or unknown types, so callers must
        /// handle blank text.
        /// </summary>
        public static String GetObjectTypeDescription(PaObjectType pot)
        {
            string otd = String.Empty;
            switch (pot)
            {
                case PaObjectType.ContextCircle:
                    otd = "Circle";
                    break;
                case PaObjectType.ContextChannel:   //--topic
                    otd = "Topic";
                    break;
                case PaObjectType.ContextDocument: //a file
                    otd = "Document";
                    break;
                case PaObjectType.ContextDocumentComment:      // Document comments container
                    otd = "Document Comment";
                    break;
                case PaObjectType.ContextChannelMessage:   // Topic messages go here
                    otd = "Topic Message";
                    break;
                case PaObjectType.ContextIndeterminate:  // - not yet determined
                    break;
                case PaObjectType.ContextNotSet:   // Context not set 
                    break;
                default:
                    break;
            }
            return otd;
        }
    }
}
