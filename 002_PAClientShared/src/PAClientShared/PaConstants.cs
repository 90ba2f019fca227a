/*
 * Shared constants, grouped into nested classes by area: cloud file-name parts, relay endpoints,
 * on-disk file names, UI and error text, backend ids, client settings, folders, time and size
 * units, well-known ids and mutex waits. Only one small file-name helper and a few static
 * initializers run any code. The const values are copied into calling code when it is compiled, so
 * changing one needs a rebuild of every project that uses it. The static fields, such as the mutex
 * TimeSpans, are read at run time. NotificationHubHost passes Threading.MUTEX_MEDIUM_WAIT to each
 * PaMutex it opens, so that value sets how long its message handling, profile refresh and
 * dismissal loading can block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PAClientShared
{
    public class PaConstants
    {
        // this is used to indicate that we cannot normally resolve a given recipient (e.g. UserID, DeviceID)
        public const string MAGIC_DEVICEID_RECIPIENT_IS_FENDADOR_CLOUD = "00000000-0000-0000-0000-000000000001";

        /// <summary>
        /// Equals 20 × 1024.
        /// </summary>
        public const int MaxSubmitLogSize = 20480;

        public const string APP_TITLE = "Circle";
        public const string COMPANY_TITLE = "fendador";

        public class Cloud 
        {
            public const int AZURE_LATENCY_WAIT_TIME_MS = 1500; // 1.5 seconds

            // When updating these constants, be sure to reflect these FILE_PREFIX changes in FileNamingHelper.
            public const string FMAP_COMPONENT = "FMAP";
            /// <summary>
            /// These parts are joined with dots into system file names, in the shape that
            /// SHARED_SETTINGS_PREFIX shows: a prefix, then an id, then a component.
            /// </summary>
            public const string SYS_FILE_CIRCLE_SUFFIX = "CR";
            public const string SYS_FILE_TOPIC_COMPONENT = "CH";
            public const string SYS_FILE_PREFIX = "SYS";
            public const string SETTING_FILE_COMPONENT = "SETG";
            public const string MASTER_PROFILE_FILE_COMPONENT = "MPF";
            public const string SHARED_NOTIF_DISMISSAL_FILE_COMPONENT = "NTF";
            public const string TEST_FILE_COMPONENT = "TEST";
            /// <summary>
            /// This is static rather than const because string.Format is not a compile-time
            /// constant. It is built once, when the class is first used, and gives "SETG.CR".
            /// </summary>
            public static string SHARED_CIRCLE_SETTING_COMPONENT = string.Format(@"{0}.{1}", SETTING_FILE_COMPONENT, SYS_FILE_CIRCLE_SUFFIX);
            /// <summary>
            /// A complete prefix in the dotted prefix.id.component form. It repeats SYS_FILE_PREFIX
            /// and SETTING_FILE_COMPONENT as literal text, so changing either of those constants
            /// does not change this string.
            /// </summary>
            public const string SHARED_SETTINGS_PREFIX = "SYS.8888bead-1234-5678-9101-5e52e85bdc7d.SETG";
            public const string BLOB_NO_EXIST = "BLOB_NO_EXIST";

            public const string CIRCLE_SAS_JSON_FILENAME = "CircleSAS.json";

            public const string DEFAULT_CUSTOMER_ID = "PRV1";
        }

        public class Relay
        {
            public const string CLOUD_WEB_SERVER = "relay.example";
            public class InviteSystem
            {
                public const string INVITE_PROBLEM = "There was a problem sending the invite.";
                public const string INVITE_VALIDATE_PROBLEM = "There was a problem validating the invite.";

                /// <summary>
                /// Short handler names for invites and SMS. They are kept apart from the server
                /// address, so a caller joins each one to a base address.
                /// </summary>
                public const string INVITE_REQUEST_HANDLER = "invite-send";
                public const string INVITE_DETAILS = "invite-details";
                public const string INVITE_PHONE_HINT = "invite-phone-hint";

                 public const string SMS_RECEIVED_HANDLER = "sms-received";
                public const string SENDGRID_EVENT_HANDLER = "sendgrid-event";
                public const string SMS_FAILED_HANDLER = "sms-failed";
                public const string SMS_SEND_HANDLER = "sms-send";
            }

            public const string CLOUD_SERVICE_BUS_DEFAULT_ADDRESS = "sb://messagebus.example";
            /// <summary>
            /// Takes two arguments: the website base address and a token. With base B and token T
            /// it gives "B/Invite.ashx?t=T". The base should have no trailing slash, or the result
            /// will contain a double slash.
            /// </summary>
            public const string SERVER_URI_FMT = "{0}/Invite.ashx?t={1}";   // {0} = FendaDorConfig.CloudWebsiteBaseUri
        }

        public const char FENDADOR_SEP = 'ヽ';    // U+30FD, looks like a tick mark. sample usage  string fileName = string.Format("SysFilesA{0}KeyAgreement.aes", FendaDorSeparator);
        public const string NL = "\r\n";          // Windows-style NewLine delimiter (in settings file under Windows platform)
        public const string NewLineOnly = "\n";
        public const string NL2 = "\r\n\r\n";     // Windows-style NewLine delimiter (for StringBuilder with 'Multiline' - text area)

        // for on disk data file names (these are on top of the existing mandatory FPI file names)
        public class DataFiles
        {
            public const string USER_PRIVATEKEY = "User.pvk";
            public const string USER_PUBLICKEY = "User.pub";
            public const string CIRCLEKEYFILE = "circle.aes";
            public const string TOPICKEYFILE = "topic.aes";
            public const string CIRCLEPRIVATEFILE = "circle.pvk";
            public const string CIRCLEPUBLICFILE = "circle.pub";
            public const string PRIVATE_MESSAGE_FILE_EXT = ".pvm";
            public const string MASTER_PROFILE_FILE_EXT = ".mpf";
            public const string MPF_NOTIFICATION_DISMISSALS_EXT = ".ntf";
            public const string PUBLIC_KEY_FILE_EXT = ".pub";
            /// <summary>
            /// Gives the public-key file name for a device by adding ".pub" to the id, so "abc"
            /// becomes "abc.pub". string.Format treats a null argument as empty, so a null id gives
            /// just ".pub".
            /// </summary>
            public static string PubKeyFileNameForDeviceProfileID(string deviceProfileID)
            {
                return string.Format("{0}{1}", deviceProfileID, PUBLIC_KEY_FILE_EXT);
            }
        }


        public class JS
        {
            public const string BASE_SIDEBAR_FULL_SCREEN = "baseSidebarFullScreen";
            public const string FULL_SCREEN_SETTING = "fullScreenSetting";
        }

        public class UserInterface
        {
            public const string UNKNOWN_USER = "(Unknown)";
            public const string IMAGE_COMMENT_INDICATOR = "[Image]";
            public const string DOT_DOT_DOT = "...";
            public const string IMAGE_ADDED_BLURB = "[an image was added]";
            public const string IMAGES_MD5_FOLDER = "ImageMD5";
            /// <summary>
            /// A custom .NET format string with eight digits, year then month then day and no
            /// separators. Ids built from it therefore sort in date order as plain strings.
            /// </summary>
            public const string DIVIDER_ID_FORMAT = "yyyyMMdd";
            

            public class Monikers
            {
                public const string CHANNEL_MONIKER = "topic";
            }
        }

        public class Backend
        {
            public const string FILE_NOT_ON_DISK_ONDEMAND_SYNC_INITIATED = "FILE_NOT_ON_DISK_ONDEMAND_SYNC_INITIATED";

            // new to 5.0 and above - reworked cryptography for better interoperability (to address bug #646)
            public const int ENCRYPTWITHFILESTHREASHOLD = (1024 * 1024);        // The size (1MB) that represents the 'break-even' point where AES/RSA encryption becomes faster than Diffie/AES encryption.

            public const string JOIN_SUCCESS = "JOINED";

            public class PrincipalTypes
            {
                public const string PTYPE_USER = "user";
                public const string PTYPE_GROUP = "group";
                public const string PTYPE_WELLKNOWN = "wellknown";
            }

            public class PrincipalBrowseTypes
            {
                public const string BROWSE_TYPE_NEW_ACE = "newace";
                public const string BROWSE_TYPE_OWNER = "owner";
            }

            // SmartObject related definitions...
            public const int SO_TXN_MSGID_START = 2000;
            /// <summary>
            /// START and END bracket the block of message ids set aside for SmartObject
            /// transactions. Which end is inclusive is up to the code that checks against them.
            /// </summary>
            public const int SO_TXN_MSGID_END = 5000;

            /// <summary>
            /// Fixed lengths for the Invitation ID and the Authorization Code used in the invite
            /// flow. Input or generated codes of any other length will not match these.
            /// </summary>
            public const int InviteID_StringLength = 6;
            public const int AuthCode_StringLength = 4;
        }

        public class ErrorMessages
        {
            public const string NO_PEERS_AVAILABLE = "Could not contact peers to complete transaction. Are you online?";
            public const string NET_CALL_FAILED = "Unable to complete operation. Are you online?";
            public const string NO_REPL_TRY_LATER_FMT = "The file '{0}' has not been replicated from peers yet. Please try again in a few minutes.";
            public const string NO_REPL_TRY_LATER_NON_SPECIFIC = "The file has not been replicated from peers yet. Please try again in a few minutes.";
            public const string DECRYPTION_FAIL_MESSAGE_FMT = "There was a problem decrypting the file '{0}'.";

            public const string TWILIO_BAD_NUMBER_MESSAGE = "It appears the invite was created with a badly formatted phone number. Please ask the inviter '{0}' to resend the invite with a proper phone number.";
            public const string PROBLEM_SENDING_SMS_MESSAGE = "There was a problem sending the SMS. Please try again in a few minutes or ask the inviter '{0}' to resend the invite.";

            // FWIW, so the UI people didn't freak out we exposed this since the phone number was bad. At least they knew what not a valid phone number means.
            public const string TWILIO_BAD_PHONE_NUMBER_WELL_KNOWN_MESSAGE = "not a valid phone number";

            // this is the message we use when we perform an AddChannel operation and contact the server we did it and the server tells us its a dupe
            // SO DO NOT CHANGE THIS STRING unless you change the SmartObject behavior
            public const string PROBLEMS_DUPLICATE_CHANNEL_NAME = "The topic already exists";


            public const string CIRCLE_CREATE_BAD_ID_TOKEN = "The Customer ID and Customer Token information did not match. Please verify the information was typed correctly.";
        }

        public class Client
        {
            public static string UNNAMED = "[unnamed]";

            public static string GENERAL_CHANNEL_NAME = "General";
            public static string GENERAL_CHANNEL_DESC = "Topic used to discuss anything related to this circle.";
            /// <summary>
            /// A whole HTML img tag with the picture inlined as a data URI. It can go straight into
            /// HTML markup without any image file on disk.
            /// </summary>
            public static string ERROR_IMAGE = "<img src=\"data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAGQAAABkCAMAAABHPGVmAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAMAUExURf8rNf8tN/8xOv80Pv83Qf87RP8+R/9BSv9FTf9IUf9LVP9PV/9SWv9VXf9ZYP9cZP9fZ/9jav9mbf9pcP9tc/9wd/9zev92ff96gP99g/+Ahv+Eiv+Hjf+KkP+Ok/+Umf+XnP+an/+eov+hpf+kqP+orP+rr/+usv+ytf+1uP+4u/+/wv/Cxf/FyP/Jy//Mz//P0v/T1f/W2P/Z2//d3//g4f/j5f/n6P/q6//t7//x8f/09P/3+P/7+////wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAANNxn/UAAAAJcEhZcwAADsIAAA7CARUoSoAAAAK6SURBVGhD7ZVtU9pAFIVPkHdBpMVKbTRSq4DV0KoVFNj//7N67929IWxnGnem44fOPh+ynISThyS7AeYdiJIgoiSIKAkiSoKIkiCiJIgoCSJKgoiSIKIkiCgJIkqCiJIg3l3yOskc9xyn/Gkye5ZjxLXNSxeZh/nF6NPkttjlVxxlyVcoY0pP7jOOHuXoTxcx0HO8nrg9Bzd2h19RypIMdf4lxB2lnFxZlvbpHE98lHKaZV96lO0vX7SA3tnN5agBjLbuK1zhr0hF2Ze03SeGGjkNW7q+Dy7LJVDmCzWbJhJ7BatDYMofXMVMXUWplBjTRd1le5+a6PBwBdxKNmbdRocvxa8ob5CcQr5USE5Qoy1dSF8icwnMaPAryhskIzRdtpIBDmlL8+BaIrMEzmnwK0q15CFB6rJI7oGMhjlQmkINnNC2VGFnwb7kYCzMOVHjKs/nFzV0X1ye5/ksTTDYUKQ79Mq7LYdy73aVfumYL3HI7KGGUEvXclRzPZPpOkYiuy3HchOKyrmtKPuSxlR44ESN3nEXaC3kIOcjzp0fEj/vPdsBerT1K0rVM3nu68KiTM/kkWanrEW6XSvZL7RLz2RXUaokZlnHUDM/+F81OZ+ZAbszbYALGvyKUinhJ6W3T2ZXioRHijzJLLTEy+tEK0q1ZJXgzGWRPNtfve2gJTOAOUKTZ5xfUaoltMIPeLKoxAzR4DPSrz9zlpSmLo9+RXmD5A74ZrOV0DLkhUSXgtFibdb5GOiy9o+Ksi9RPlIqGtuWvEcKyaaBYx5XQ/5qO6HNabGU9ipKWfK9xi2GJfRyctPdztYF4P4Bz3WxT3rcqA/lDUH4FaUs8XiRtwmzknO+FK+K5e6l8ZSX/479iuMvkn9HlAQRJUFESRBREkSUBBElQURJEFESRJQEESVBREkQURLE/yIx5jesTfLhf8OFuQAAAABJRU5ErkJggg==\"/>";

            public const string LOADING_MSG = "<loading>";

            public const string EXE_NAME = "clientwin";

            public const string PROTOCOL_HANDLER__EXE = "phreg.exe";

            // Making these constants available to minimize duplication across RunProgram calls

            // When using a version other than 3 for retries (or 100 for pause between retries)
            // please consider adding your new values to the list of constants
            // and using those constants in the method call.

            public const int DEFAULT_RETRY_COUNT = 3;

            public const int DEFAULT_RETRY_PAUSE_MS = 100;

            public const string SELF_UPDATE_FOLDER = "SelfUpdate";
            public const string SELECT_CHANNEL = "Select a channel";
            /// <summary>
            /// Combined with OLD_MESSAGE_IMMUTABLE, which tells the user when a message is past the
            /// edit window. The unit is given in the name.
            /// </summary>
            public const int MAX_AGE_EDIT_DELETE_MINUTES = 60;
            public const int MIN_SECS_BETWEEN_SOUND = 3;
            public const int THUMBNAIL_JPG_QUALITY = 30;
            public const int FULL_PASTE_JPG_QUALITY = 80;
            public const int MAX_SIZE_CHAT_IMAGE_ALLOWED = 200;
            public const int IDLETIMELIMIT = 60;

            public class SharedEndUserMessages
            {
                public const string APP_CLOSING_LOG_STMT_FMT = "{0} cancelling close and initiating Client Shutdown";
                public const string APP_CLOSING_DETAIL = "Shutting down...";
                public const string INVITE_USED_OR_NOT_FOUND = "This Invitation ID was not found or has been used already.";
                public const string OLD_MESSAGE_IMMUTABLE = "This message is too old to be edited or modified.";
                public const string BLURB_NEW_CHANNEL_CREATED = "A new topic '{0}' has been created by @{1}.";

                public class InviteRelated
                {
                    /// <summary>
                    /// Placeholder {0} takes the word that describes what happened to the invite.
                    /// </summary>
                    public const string INVITE_HAS_BEEN_CREATED_FMT = "Your invite has been {0}. As soon as the recipient activates the invite you can start collaborating together in this circle.";

                    public const string ACTION_REQUIRED_NEITHER_EMAIL_SMS = "Because no email was sent and no SMS phone number was provided, you will need to communicate both codes through other means (e.g. phone call, text message, etc.).";
                    public const string ACTION_REQUIRED_ONLY_EMAIL_FMT = "The email sent to '{0}' contains the Invitation ID. Because no SMS phone number was provided, you will need to communicate the Authorization Code to the recipient through other means (e.g.phone call, text message, etc).";
                    public const string ACTION_REQUIRED_ONLY_SMS_FMT = "Because no email was provided, you will need to communicate the Invitation ID through other means (e.g. phone call, text message, etc.). The recipient can request the Authorization Code to be sent over SMS at the 'Join Circle' form after entering the Invitation ID.";
                    /// <summary>
                    /// This text holds "&lt;br /&gt;", so it is meant to be shown as HTML. Its {0}
                    /// takes the recipient's email address.
                    /// </summary>
                    public const string ACTION_REQUIRED_NONE = "No further action is necessary on your part for the recipient to be able to join the circle.<br />The email sent to '{0}' contains the Invitation ID. The recipient can request the Authorization Code to be sent over SMS at the 'Join Circle' form after entering the Invitation ID.";
                }
            }

            public class DragDropRelated
            {
                public const string OPEN_EXPLORER_FILE = "OPEN_EXPLORER_FILE";
                public const string DRAG_AND_DROP_FILE = "DRAG_AND_DROP_FILE";
            }

            /// <summary>
            /// The entries are lowercase and begin with a dot. List&lt;string&gt;.Contains compares
            /// with default string equality, which is case-sensitive, so an extension such as
            /// ".DOCX" has to be lowercased first to match.
            /// </summary>
            public static List<string> WORD_SUPPORTED_COMMENT_EXTENSIONS = new List<string> { ".docx", ".docm", ".doc", ".rtf", ".odt" };

            /// <summary>
            /// A const may refer to another const declared lower in the class, so this holds
            /// "beta". Per the note, only the beta and alpha values below are valid.
            /// </summary>
            public const string DEFAULT_CLIENT_RELEASE_CHANNEL = BETA_RELEASE_CHANNEL;// beta and alpha are the only valid values currently

            public const string BETA_RELEASE_CHANNEL = "beta";

            public const string ALPHA_RELEASE_CHANNEL = "alpha";

            public class DeviceSettings
            {
                public const string DEVICE_SETTING_OVERRIDEWORKINGFOLDERFOREDITVIEW = "OverrideWorkingFolderForEditView";
            }
        }

        public class Paths
        {
            public const string CHANNELS_FOLDER_NAME = "channels";
            public const string SYSFILES_FOLDER_NAME = "SysFiles";
            public const string LOG_FOLDER_NAME = "Logs";

            public const string TEMP_PATH = "temp";
            public const string READ_ONLY_VIEW_FOLDER = "ReadOnlyView";
            public const string READ_ONLY_COMMENTING_FOLDER = "ReadOnlyCommenting";
            public const string PASEARCH_INDEX_FOLDER = "PaIndex";
            public const string EDITING_FOLDER = "EditsInProgress";
            public const string SUBLOGS_PATH = "subLogs";
        }

        public class FileNames
        {
            public const string SETTINGS_APP = "settings.app";
            public const string USER_SCRATCHPAD_EXTENSION = ".usp";
        }


        public class Time
        {
            public const int MS_IN_SECOND = 1000;
            public const int MS_IN_MINUTE = 60000;        // 1000 * 60
            public const int MS_IN_HOUR = 3600000;        // 1000 * 60 * 60
            public const int SECS_IN_MINUTE = 60;
            public const int SECS_IN_HOUR = 3600;         // 60 * 60
            public const int LOG_IF_SLOWER_200_MS = 200;
            public const int LOG_IF_SLOWER_4_SECS = 4000;
            public const int TWO_SECS_IN_MS = 2000;
            public const int HOURS_IN_DAY = 24;
            /// <summary>
            /// Static rather than const because DateTime cannot be a compile-time constant. This
            /// constructor leaves the Kind as Unspecified.
            /// </summary>
            public static DateTime LONG_AGO = new DateTime(1970, 1, 1);
            /// <summary>
            /// A custom format with a 24-hour clock. In .NET custom formats the "/" becomes the
            /// current culture's date separator, so the output can differ by culture unless it is
            /// formatted with the invariant culture.
            /// </summary>
            public const string HARDCODED_DATE_FORMAT = "MM/dd/yyyy HH:mm";
        }


        public class WellKnownGuids
        {
            public const string DEV_DEFAULT_CIRCLE = "12345678-dee7-47b7-8f2c-80cefe5d9f61";      // turns into "1234 5678 dee7 47b7 8f2c 80ce fe5d 9f61" (insertDashes:true, uppercase:false)
            public const string PROD_DEFAULT_CIRCLE = "12345678-500d-47b7-8f2c-80cefe5d9f61";
            public const string BETA_DEFAULT_CIRCLE = "12345678-be7a-47b7-8f2c-80cefe5d9f61";
            public const string QA_DEFAULT_CIRCLE = "12345678-8a8a-47b7-8f2c-80cefe5d9f61";
            public const string DEMO_DEFAULT_CIRCLE = "12345678-de30-47b7-8f2c-80cefe5d9f61";
            public const string SEC_DEFAULT_CIRCLE = "12345678-5eec-47b7-8f2c-80cefe5d9f61";

            //set GUID for well-known topicIDs
            public const string GENERAL_TOPIC = "87654321-a314-4202-b959-c981a6bc3c24";
        }

        public class Threading
        {
            // need timespans for mutexes but also want defines for mutex names strings
            public static TimeSpan MUTEX_SHORT_WAIT = new TimeSpan(0, 0, 0, 2, 0);
            /// <summary>
            /// Each TimeSpan is built as days, hours, minutes, seconds, milliseconds. That gives 2
            /// seconds for the short wait, 20 seconds for the medium wait, 1 minute, and zero for
            /// NO_WAIT, which makes a mutex attempt give up at once if it is already held.
            /// </summary>
            public static TimeSpan MUTEX_MEDIUM_WAIT = new TimeSpan(0, 0, 0, 20, 0);
            public static TimeSpan MUTEX__WAIT_ONE_MIN = new TimeSpan(0, 0, 1, 0, 0);
            public static TimeSpan MUTEX_NO_WAIT = new TimeSpan(0, 0, 0, 0, 0);
        }

        public class NumberConstants
        {
            /// <summary>
            /// MEGABYTE equals BYTES_IN_KB × KB_IN_MB, which matches the one-megabyte encryption
            /// threshold in Backend.
            /// </summary>
            public const int BYTES_IN_KB = 1024;
            public const int KB_IN_MB = 1024;
            public const int MEGABYTE = 1048576;    // 1024*1024
            public const int PERCENT_MULTIPLIER = 100;

        }
    }

}
