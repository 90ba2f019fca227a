using System;
using System.Collections.Generic;
using System.Linq;
using MessagesPCL;
using System.Text.RegularExpressions;

using System.Linq.Expressions;

namespace NorneVio
{
    /// <summary>
    /// Extension methods for UserProfileCustomSchema.
    /// </summary>
    public static class UserProfileCustomSchemaExtensions
    {
        static IPALog m_log = null;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = NorneVio.Logging.GetClassLogger();
                }

                return m_log;
            }
        }

        /// <summary>
        /// Adds the builtin properties (name, username, email, phone) to the schema.
        /// </summary>
        public static void AddBuiltinProperties(this UserProfileCustomSchema upcs)
        {
            //
            // shift the existing properties down to make room for the builtin
            // properties up top. this lets us lock down the order they appear in.
            //
            foreach (var x in upcs.UPCS_CustomSchemaProperties.Values.OrderBy(qry => qry.UPCS_Order).ToList())
            {
                // Shifts every existing property down by 4 to free orders 1 to 4 for the builtins
                // below. For example, existing orders 1, 2, 3 become 5, 6, 7. Calling this twice
                // throws, because Dictionary.Add rejects the existing "builtin-*" keys. The map is
                // case-insensitive, so a custom property already named "builtin-email" also
                // collides.
                x.UPCS_Order = x.UPCS_Order + 4;
            }

            // The builtins take orders 1 to 4 in this order: fullname, username, email, phone.
            int order = 1;

            upcs.UPCS_CustomSchemaProperties.Add("builtin-fullname", new UserProfileCustomSchemaProperty()
            {
                UPCS_Order = order++,
                UPCS_IsMandatory = true,
                UPCS_LabelCaption = "Name",
                UPCS_PropertyId = "builtin-fullname",
                UPCS_SchemaType = UserProfileCustomSchemaType.SingleLineFreeText
            });

            upcs.UPCS_CustomSchemaProperties.Add("builtin-username", new UserProfileCustomSchemaProperty()
            {
                UPCS_Order = order++,
                UPCS_IsMandatory = true,
                UPCS_LabelCaption = "Username",
                UPCS_PropertyId = "builtin-username",
                UPCS_SchemaType = UserProfileCustomSchemaType.SingleLineFreeText
            });

            upcs.UPCS_CustomSchemaProperties.Add("builtin-email", new UserProfileCustomSchemaProperty()
            {
                UPCS_Order = order++,
                UPCS_IsMandatory = false,
                UPCS_LabelCaption = "Email",
                UPCS_PropertyId = "builtin-email",
                UPCS_SchemaType = UserProfileCustomSchemaType.SingleLineFreeText
            });

            upcs.UPCS_CustomSchemaProperties.Add("builtin-phone", new UserProfileCustomSchemaProperty()
            {
                UPCS_Order = order++,
                UPCS_IsMandatory = false,
                UPCS_LabelCaption = "Phone",
                UPCS_PropertyId = "builtin-phone",
                UPCS_SchemaType = UserProfileCustomSchemaType.SingleLineFreeText
            });
        }
    }

    /// <summary>
    /// Schema for a single custom property.
    /// This is the method which provides a Server Administrator / Customer Organization
    /// the ability to define new profile fields.
    /// An admin of the server may establish these definitions.
    /// They are passed to the clients who take appropriate action.
    /// </summary>
    [Serializable]
    public class UserProfileCustomSchemaProperty
    {
        /// <summary>
        /// Unique name/identifier for this property (ex. shoesize)
        /// </summary>
        public string UPCS_PropertyId { get; set; }

        /// <summary>
        /// displayname of this property in english (ex. Shoe Size)
        /// </summary>
        public string UPCS_LabelCaption { get; set; }

        /// <summary>
        /// indicates wehther the user must enter this field before posting
        /// </summary>
        public bool UPCS_IsMandatory { get; set; }

        /// <summary>
        /// used for sorting. user has no control over this e.g. it is not set at 
        /// data entry time.
        /// </summary>
        public int UPCS_Order { get; set; }

        /// <summary>
        /// What type of profile field is this? e.g. dropdown, int32 etc.
        /// </summary>
        public UserProfileCustomSchemaType UPCS_SchemaType
        {
            get;
            set;
        }

        /// <summary>
        /// For all types, a list of allowed values. Populates dropdown values.
        /// </summary>
        public List<string> UPCS_Constraint_StringValueChoices
        {
            get;
            set;
        }

        /// <summary>
        /// for Int32 data types, can indicate range limits as integers
        /// </summary>
        public bool UPCS_Constraint_HasNumericRange
        {
            get;
            set;
        }

        /// <summary>
        /// for Int32 data types, can indicate range limits as integers
        /// </summary>
        public int UPCS_Constraint_NumericRangeStart
        {
            get;
            set;
        }


        /// <summary>
        /// for Int32 data types, can indicate range limits as integers
        /// </summary>
        public int UPCS_Constraint_NumericRangeEnd
        {
            get;
            set;
        }


        /// <summary>
        /// for text data types (for example freetext data) indicate the min
        /// length of a string the user can enter
        /// </summary>
        public int UPCS_Constraint_MinTextLength
        {
            get;
            set;
        }

        /// <summary>
        /// for text data types (for example freetext data) indicate the max
        /// length of a string the user can enter
        /// </summary>
        public int UPCS_Constraint_MaxTextLength
        {
            get;
            set;
        }

        /// <summary>
        /// ctor
        /// </summary>
        public UserProfileCustomSchemaProperty()
        {
            // -1 marks a constraint as unset. GetConstraintsString writes a min length only when
            // it is 0 or more, and a max length only when it is above 0.
            UPCS_Constraint_StringValueChoices = new List<string>();
            UPCS_Constraint_NumericRangeStart = -1;
            UPCS_Constraint_NumericRangeEnd = -1;
            UPCS_Constraint_MinTextLength = -1;
            UPCS_Constraint_MaxTextLength = -1;

            UPCS_IsMandatory = false;
            UPCS_LabelCaption = string.Empty;
            UPCS_Order = 0;
            UPCS_PropertyId = string.Empty;
            UPCS_SchemaType = NorneVio.UserProfileCustomSchemaType.Indeterminate;
        }

        /// <summary>
        /// ParseConstraints uses this as the fallback for an unreadable range end or maxlen.
        /// </summary>
        public static int REASONABLY_LARGE_VALUE = 10000;
        public static string MINLEN_KEY = "minlen";
        public static string MAXLEN_KEY = "maxlen";

        #region private
        /// <summary>
        /// Builds the constraints column of the flat text form. Only one kind is written, in this
        /// order of precedence: dropdown choices, then a numeric range, then text lengths. The
        /// output must stay readable by ParseConstraints.
        /// </summary>
        internal string GetConstraintsString()
        {
            string ret = string.Empty;

            // in descending order
            if (UPCS_Constraint_StringValueChoices.Count > 0)
            {
                // Choices 5, 6, 7 become "5:6:7". The colon is used because commas separate the
                // columns.
                ret = string.Join(":", UPCS_Constraint_StringValueChoices);
            }
            else if (UPCS_Constraint_HasNumericRange)
            {
                // A range of 1 and 115 becomes "1-115". ParseConstraints needs exactly one '-'
                // between the two numbers.
                ret = string.Format("{0}-{1}", UPCS_Constraint_NumericRangeStart, UPCS_Constraint_NumericRangeEnd);
            }
            else
            {
                if (UPCS_Constraint_MinTextLength >= 0)
                {
                    ret = string.Format("{0}:{1}", MINLEN_KEY, UPCS_Constraint_MinTextLength);
                }

                // Min 10 and max 20 give "minlen:10 maxlen:20". A single space separates the two,
                // which matches the split in ParseConstraints.
                if (UPCS_Constraint_MaxTextLength > 0)
                {
                    if (ret.Length > 0)
                    {
                        ret += " ";
                    }

                    ret += string.Format("{0}:{1}", MAXLEN_KEY, UPCS_Constraint_MaxTextLength);
                }
            }

            return ret;
        }
        #endregion
    }

    /// <summary>
    /// container for passing user custom property schema from server to client. there is also
    /// a editable flat text form accessible by the server administrator
    /// </summary>
    [Serializable]
    public class UserProfileCustomSchema
    {
        static IPALog m_log = null;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = NorneVio.Logging.GetClassLogger();
                }

                return m_log;
            }
        }


        public static string DEFAULT_SCHEMA_STRING =
@"# The '#' sign indicates a comment line. Use the examples below
# as a reference. Choose the row which most closely matches your
# custom property and then modify it. Spaces are not allowed in propertyid.
#
#propertyid   display label      optional   type                Constraints
shoesize,   Shoe Size,         mandatory, dropdown,           5:6:7:8:9:10
age,        Age,               mandatory, numeric,            1-115
interests,  Interests,         optional,  singlelinefreetext, maxlen:100 
bio,        Biography,         optional,  multilinefreetext,  minlen:10 maxlen:20 
secclear,   Security Clearance,optional,  checkbox";

        /// <summary>
        /// Map from propertyId to Schema.
        /// </summary>
        public Dictionary<string, UserProfileCustomSchemaProperty> UPCS_CustomSchemaProperties { get; set; }

        /// <summary>
        /// Constructor; the property map starts empty and is case-insensitive.
        /// </summary>
        public UserProfileCustomSchema()
        {
            UPCS_CustomSchemaProperties =
                new Dictionary<string, UserProfileCustomSchemaProperty>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Persist to internal flat text form
        /// </summary>
        /// <returns></returns>
        public string ToInternalFormat()
        {
            string ret = string.Empty;

            try
            {
                // Every column is at least 15 wide ("display label" is 13, plus 2 for the comma
                // and a space). Wider values widen their whole column, so the rows line up.
                int labelMax = "display label".Length + 2;

                if (UPCS_CustomSchemaProperties != null)
                {
                    // Rows are written in UPCS_Order. Parsing then sets each order from the row's
                    // line position, so the sequence survives a round trip but the numbers can
                    // change.
                    var upcoll = UPCS_CustomSchemaProperties.Values.OrderBy(qry => qry.UPCS_Order);

                    List<UserProfileCustomSchemaProperty> upc = 
                        upcoll.ToList();

                    // Column order: id, label, mandatory, type, constraints. ParseLine reads the
                    // columns by this position.
                    int[] colWidths = { labelMax, labelMax, labelMax, labelMax, labelMax };

                    foreach (var x in upc)
                    {
                        for (int idx = 0; idx < 5; idx++)
                        {
                            switch (idx)
                            {
                                case 0:
                                    colWidths[idx] = Math.Max(colWidths[idx], x.UPCS_PropertyId.Length + 2);
                                    break;

                                case 1:
                                    colWidths[idx] = Math.Max(colWidths[idx], x.UPCS_LabelCaption.Length + 2);
                                    break;

                                case 2:
                                    colWidths[idx] = Math.Max(colWidths[idx], GetMandatoryString(x.UPCS_IsMandatory).Length + 2);
                                    break;

                                case 3:
                                    colWidths[idx] = Math.Max(colWidths[idx], x.UPCS_SchemaType.GetStringValue().Length + 2);
                                    break;

                                case 4:
                                    colWidths[idx] = Math.Max(colWidths[idx], x.GetConstraintsString().Length + 2);
                                    break;

                            }
                        }
                    }

                    // The header starts with '#', so the parser skips it as a comment. It ends in
                    // "\r\n" and the rows end in "\n". The parser splits only on "\n", and the
                    // "\r" is collapsed away with the other whitespace.
                    ret = string.Format("{0}{1}{2}{3}{4}\r\n",
                                      PadRightWithComma("#propertyid", colWidths[0]),
                                      PadRightWithComma("display label", colWidths[1]),
                                      PadRightWithComma("optional", colWidths[2]),
                                      PadRightWithComma("type", colWidths[3]),
                                      PadRightWithComma("constraints", colWidths[4], false));

                    foreach (var x in upc)
                    {
                        // The caption's commas are doubled so the parser can tell them from column
                        // separators. The property id is written as is, so it must not contain
                        // commas. The last column gets no trailing comma.
                        string sb =
                            string.Format("{0}{1}{2}{3}{4}",
                                PadRightWithComma(x.UPCS_PropertyId, colWidths[0]),
                                PadRightWithComma((x.UPCS_LabelCaption.Replace(",", ",,")), colWidths[1]),
                                PadRightWithComma(GetMandatoryString(x.UPCS_IsMandatory), colWidths[2]),
                                    PadRightWithComma(x.UPCS_SchemaType.GetStringValue(), colWidths[3]),
                                    PadRightWithComma(x.GetConstraintsString(), colWidths[4], false));

                        ret += string.Format("{0}{1}", sb, "\n");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown. The caller gets whatever text was built before
                // the failure, or an empty string.
                EH.StdLogException(log, ex);
            }

            return ret;
        }

        private string PadRightWithComma(string s, int colWidth, bool appendComma = true)
        {
            string ret = s;
            if (appendComma)
            {
                ret += ",";
            }

            // PadRight never truncates, so a value longer than colWidth is written in full.
            ret = ret.PadRight(colWidth);
            return ret;
        }

        /// <summary>
        /// Parses string of format produced by ToInternalFormat() to return an instance of UserProfileCustomSchema
        /// </summary>
        /// <param name="schemaString"></param>
        /// <returns></returns>
        public static MessagesPCL.dtoResult ParseFromInternalFormat(string schemaString)
        {
            // Result is true, and ObjectData1 holds the schema, only when every data line parses.
            // Parsing stops at the first bad line. An exception from ParseLine (a space in the id,
            // an unknown type, more than 5 columns) is caught below and reported in procResult.
            var procResult = new MessagesPCL.dtoResult();

            try
            {
                UserProfileCustomSchema ret = new UserProfileCustomSchema();
                bool resultGood = true;

                // stands in for literal commas (written as two commas) while the line is split
                string placeHolder = '\u007F'.ToString();

                // split lines.
                var lines = Regex.Split(schemaString, "\u000A");

                // Counts every line, including comments and blanks, starting at 0. Messages show
                // it plus 1 so they match a text editor.
                int lineNumber = -1;
                int dataLinesSuccessfullyParsed = 0;

                for (int lineIdx = 0; lineIdx < lines.Count(); lineIdx++)
                {
                    string line = lines[lineIdx];

                    lineNumber++;

                    // Only lines whose first non-blank character is '#' count as comments. A '#'
                    // later in a line is kept as data.
                    if (line.Trim().StartsWith("#") ||
                        line.Trim().IsNullEmpty())
                    {
                        continue; // comment and skip blank lines
                    }

                    string lineNumberAsString = (lineNumber + 1).ToString();

                    // Collapses any whitespace run, including a trailing "\r", into one space.
                    // This must happen before the ",," step, because ", ," is not treated as an
                    // escaped comma.
                    string lineFixedUp = Regex.Replace(line, "\\s+", " ");
                    // Doubled commas become the U+007F placeholder, so splitting on ',' leaves
                    // them inside the label. The input itself must not contain U+007F.
                    lineFixedUp = Regex.Replace(lineFixedUp, ",,", placeHolder);

                    string propertyId = string.Empty;

                    // Writes into ret under propertyId. A repeated id, compared
                    // case-insensitively, replaces the earlier entry, but both lines still count
                    // in dataLinesSuccessfullyParsed.
                    resultGood = ParseLine(ret, ref propertyId, placeHolder, lineNumberAsString, lineFixedUp);

                    if (resultGood)
                    {
                        dataLinesSuccessfullyParsed++;
                    }
                    else
                    {
                        // break loop on detection of corrupted line
                        Logging.LogSetErrorMessage(log,
                            procResult,
                            "Failed to read a line:\r\n{0}",
                            line);
                        break;
                    }

                    // The order is the zero-based line index, so gaps left by comments and blank
                    // lines are kept.
                    ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Order = lineNumber;

                    // The type check mostly repeats ParseLine, which already throws on
                    // Indeterminate. The empty caption check is the one that rejects lines such as
                    // "id,,optional,checkbox".
                    if (ret.UPCS_CustomSchemaProperties[propertyId].UPCS_LabelCaption.IsNullEmpty() ||
                        ret.UPCS_CustomSchemaProperties[propertyId].UPCS_SchemaType == UserProfileCustomSchemaType.Indeterminate)
                    {
                        Logging.LogSetErrorMessage(log,
                            procResult,
                            "Failure no label caption or type not set: {0}",
                            line);
                        resultGood = false;
                        break;
                    }
                }

                // On any failure, Result and ObjectData1 are left as set by the dtoResult
                // constructor and the logging calls.
                if (resultGood)
                {
                    procResult.MessageText = string.Format("Successfully read {0} lines.", dataLinesSuccessfullyParsed);
                    procResult.Result = true;
                    procResult.ObjectData1 = ret;
                }
            }
            catch (Exception ex)
            {
                Logging.LogExceptionSetErrorMessage(log, procResult, ex, "Failure parsing custom properties: {0}", ex.Message);
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => schemaString));
            }

            return procResult;
        }

        /// <summary>
        /// Parse one line from the schema as provided by the server in flat-text form.
        /// </summary>
        /// <param name="schema">schema object to contribute property values to, e.g. to be added to previous lines</param>
        /// <param name="propertyId"></param>
        /// <param name="placeholder"></param>
        /// <param name="lineNumber"></param>
        /// <param name="lineFixedUp"></param>
        /// <returns></returns>
        static private bool ParseLine(UserProfileCustomSchema schema, ref string propertyId, string placeholder, string lineNumber, string lineFixedUp)
        {
            // Fewer than 4 columns returns false. More than 5 throws from the default case. The
            // constraints column is optional.
            bool resultGood = true;
            string[] elems = Regex.Split(lineFixedUp, ",");
            if (elems.Count() < 4)
            {
                resultGood = false;     // not enough columns!
            }
            else
            { 
                for (int idx = 0; idx < elems.Count(); idx++)
                {
                    // Restores the literal commas and trims each column.
                    string elem = Regex.Replace(elems[idx], placeholder, ",").Trim();
                    switch (idx)
                    {
                        // Column 0 must come first: it creates the entry that the later columns
                        // fill in. Every line starts from a fresh property, so none of its
                        // defaults carry over.
                        case 0:
                            propertyId = elem;

                            // The id is the dictionary key and the first padded column, so a space
                            // in it is rejected.
                            if (propertyId.Contains(" "))
                            {
                                throw new Exception(string.Format("propertyid may not contain a space. Line #:{0} ", lineNumber));
                            }

                            schema.UPCS_CustomSchemaProperties[propertyId] = new UserProfileCustomSchemaProperty();
                            schema.UPCS_CustomSchemaProperties[propertyId].UPCS_PropertyId = elem;
                            break;

                        case 1:
                            schema.UPCS_CustomSchemaProperties[propertyId].UPCS_LabelCaption = elem;
                            break;

                        case 2:
                            schema.UPCS_CustomSchemaProperties[propertyId].UPCS_IsMandatory = GetMandatoryBool(elem);
                            break;

                        case 3:
                            // type
                            UserProfileCustomSchemaType schType = elem.GetEnumStringEnumType<UserProfileCustomSchemaType>();
                            // Indeterminate is treated as an unrecognized type name.
                            if (schType == NorneVio.UserProfileCustomSchemaType.Indeterminate)
                            {
                                throw new Exception(string.Format("Invalid schema type {0} on line {1}", elem, lineNumber));
                            }

                            schema.UPCS_CustomSchemaProperties[propertyId].UPCS_SchemaType = schType;
                            break;

                        // The type in column 3 must already be set here, because ParseConstraints
                        // chooses its format by type.
                        case 4:
                            // this string depends somewhat on the vale of type of course.
                            ParseConstraints(schema, propertyId, elem);
                            break;

                        default:
                            throw new Exception(string.Format("Failed parsing line {0} ", lineNumber));
                    }
                }
            }

            return resultGood;
        }

        /// <summary>
        /// An empty constraints column leaves the -1 and empty-list defaults. Types other than
        /// dropdown, numeric and the two free-text types ignore their constraints.
        /// </summary>
        static private void ParseConstraints(UserProfileCustomSchema ret, string propertyId, string elem)
        {
            if (elem.Length > 0)
            {                // in descending order
                if (ret.UPCS_CustomSchemaProperties[propertyId].UPCS_SchemaType == UserProfileCustomSchemaType.Dropdown)
                {
                    // Splits on ':', for example "5:6:7". The parts are added as written, with no
                    // trimming or duplicate check.
                    var dds =
                    Regex.Split(elem, ":");

                    // from constraint list string, set string values to populate dropdown
                    ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Constraint_StringValueChoices.AddRange(dds);
                }
                else if (ret.UPCS_CustomSchemaProperties[propertyId].UPCS_SchemaType == UserProfileCustomSchemaType.Numeric)
                {
                    // The range is marked present only if the text splits into exactly two parts.
                    // "1-115" gives 1 and 115, and "1-2-3" leaves no range.
                    ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Constraint_HasNumericRange = false;
                    var rng =
                        Regex.Split(elem, "-");

                    if (rng.Length == 2)
                    {
                        // 0 and REASONABLY_LARGE_VALUE are passed as fallbacks for the start and
                        // end.
                        ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Constraint_NumericRangeStart =
                            ConvertSafe.ToInt32(rng[0], 0);

                        ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Constraint_NumericRangeEnd =
                            ConvertSafe.ToInt32(rng[1], UserProfileCustomSchemaProperty.REASONABLY_LARGE_VALUE);

                        ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Constraint_HasNumericRange = true;
                    }
                }
                else if (ret.UPCS_CustomSchemaProperties[propertyId].UPCS_SchemaType == UserProfileCustomSchemaType.SingleLineFreeText ||
                         ret.UPCS_CustomSchemaProperties[propertyId].UPCS_SchemaType == UserProfileCustomSchemaType.MultiLineFreeText)
                {
                    // Each space-separated chunk is read as key:value. Keys match MINLEN_KEY or
                    // MAXLEN_KEY exactly and case-sensitively. Unknown keys and chunks without
                    // exactly one ':' are ignored.
                    var chunks = Regex.Split(elem, " ");
                    foreach (string chnk in chunks)
                    {
                        var rng =
                            Regex.Split(chnk, ":");

                        if (rng.Length == 2)
                        {
                            if (rng[0] == UserProfileCustomSchemaProperty.MINLEN_KEY)
                            {
                                ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Constraint_MinTextLength =
                                    ConvertSafe.ToInt32(rng[1], 0);
                            }

                            if (rng[0] == UserProfileCustomSchemaProperty.MAXLEN_KEY)
                            {
                                ret.UPCS_CustomSchemaProperties[propertyId].UPCS_Constraint_MaxTextLength =
                                    ConvertSafe.ToInt32(rng[1], UserProfileCustomSchemaProperty.REASONABLY_LARGE_VALUE);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A substring test: any value containing "mandatory" is mandatory, and "optional" or
        /// anything else is not.
        /// </summary>
        public static bool GetMandatoryBool(string mandatory)
        {
            return mandatory.ContainsInsensitive("mandatory");
        }

        public static string GetMandatoryString(bool isMandatory)
        {
            return isMandatory ?
                "mandatory" :
                "optional";
        }



        /// <summary>
        /// Returns the same flat text form that ParseFromInternalFormat reads.
        /// </summary>
        public override string ToString()
        {
            return ToInternalFormat();
        }
    }
}
