using MessagesPCL;

namespace NorneVio
{
    /// <summary>
    /// Kind of a ChatEntryForJS row: a real chat message or a day divider inserted for display.
    /// </summary>
    public enum EntryTypeEnum
    {
        [StringValue("ChatMessage")]
        ChatMessage = 0,

        [StringValue("DayDivider")]
        DayDivider = 1
    }
}
