/*
 * Turns strings into enum values, either by member name or by the text Utility.GetEnumDescription
 * returns for each member. Failure is reported as false with the out value set to default instead
 * of an exception.
 */
using System;
using System.Linq;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>Some helper-methods for working with enums.</summary>
    public static class EnumHelpers
    {
        /// <summary>Try to parse enum from string.</summary>
        public static bool TryParse<TEnum>(string value, out TEnum result)
            where TEnum : struct
        {
            try
            {
                result = (TEnum)Enum.Parse(typeof(TEnum), value);
            }
            catch
            {
                // Enum.Parse throws on null, empty or unknown names, matched case-sensitively
                // here, so every such input ends up here.
                result = default(TEnum);
                return false;
            }

            return true;
        }

        /// <summary>Parse enum from description.</summary>
        public static bool ParseByDescription<TEnum>(string value, out TEnum result)
            where TEnum : struct
        {
            try
            {
                // The first member whose description matches, ignoring case, wins; a null value
                // matches nothing and falls through to default.
                foreach (Enum enumValue in Enum.GetValues(typeof(TEnum)))
                {
                    if (Utility.GetEnumDescription((Enum)enumValue).Equals(value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result = (TEnum)Enum.Parse(typeof(TEnum), enumValue.ToString());
                        return true;
                    }
                }

                result = default(TEnum);
                return false;
            }
            catch
            {
                result = default(TEnum);
                return false;
            }
        }
    }
}
