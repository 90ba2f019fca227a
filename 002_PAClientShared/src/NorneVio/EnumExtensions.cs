using System;
using MessagesPCL;

namespace NorneVio
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Extension form of StringEnum.GetStringValue: the StringValue text of the member, else
        /// its name.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            return StringEnum.GetStringValue(value);
        }
    }
}
