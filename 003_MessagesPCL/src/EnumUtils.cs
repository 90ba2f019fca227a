using System;
using System.Reflection;

namespace MessagesPCL
{
      //Provides a string value for an enum
      //to use:
      //    String s = StringEnum.GetStringValue(MyEnum.BlueGreenPink);
      public class StringValueAttribute : System.Attribute
      {
        private string _value;
  
        public StringValueAttribute(string value) 
        {
          _value = value;
        }
  
        public string Value 
        {
          get { return _value; }
        }
     }
 
    /// <summary>
    /// Helpers that map enum values to display strings and parse strings back into enums.
    /// </summary>
    public static class StringEnum
    {
        /// <summary>
        /// Returns the first StringValue attribute's text if there is one, otherwise the enum's
        /// name. A value not defined in the enum has no field, so its number text comes back.
        /// Exceptions are appended to the output instead of thrown.
        /// </summary>
        public static String GetStringValue(Enum value)
        {
			string output = String.Empty;
			try
			{
				if (value != null)
				{
					output = value.ToString();
				}
				Type type = value.GetType();
				FieldInfo fi = type.GetField(value.ToString());
				if (fi != null)
				{
					StringValueAttribute[] attrs = fi.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
					if (attrs.Length > 0)
						output = attrs[0].Value;
				}
			}
            catch (Exception e)
            {
                output = output + "  --> (" + e.Message + ")";
            }

            return output;
        }

        //for use with the generic if you don't know the type, nonstrict mode means that "apRequest ==> ApRequest" will convert to the enum value
        public static TEnum GetEnumStringEnumType<TEnum>(string enumString)
            where TEnum : struct
        {
            TEnum value = default(TEnum);
            try
            {
                if (!Enum.TryParse<TEnum>(enumString, true, out value))
                    value = default(TEnum);
            }
            catch (Exception)
            {
            }

            return value;
        }
    }
}
