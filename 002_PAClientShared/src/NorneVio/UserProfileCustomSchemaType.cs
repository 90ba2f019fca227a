using MessagesPCL;

namespace NorneVio
{
    /// <summary>
    /// Type of a custom profile field. The schema text names the type by its member name, and the
    /// printed schema uses the StringValue, so each StringValue is the member name and the two
    /// round-trip. Indeterminate must be 0: an unknown name parses to the default value.
    /// </summary>
    public enum UserProfileCustomSchemaType
    {
        [StringValue("Indeterminate")]
        Indeterminate = 0,

        [StringValue("SingleLineFreeText")]
        SingleLineFreeText = 1,

        [StringValue("MultiLineFreeText")]
        MultiLineFreeText = 2,

        [StringValue("Numeric")]
        Numeric = 3,

        [StringValue("Dropdown")]
        Dropdown = 4
    }
}
