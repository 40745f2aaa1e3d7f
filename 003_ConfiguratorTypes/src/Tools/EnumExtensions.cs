/*
 * Reflection helpers for any enum type. One expands a value into the declared members whose bits
 * it contains. The other returns a member's Description attribute text, or its name when there is
 * none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace ConfiguratorTypes.Tools
{
    ///<summary> Методы расширения Enum </summary>
    public static class EnumExtensions
    {
        ///<summary> Получить перечисление флагов (Enum) </summary>
        public static IEnumerable<TEnum> GetFlags<TEnum>(this TEnum input) where TEnum : Enum
        {
            // Every declared member is tested, so a member with value zero is always yielded, and
            // combined members are too: with A=1, B=2, AB=3, input 3 yields A, B and AB.
            foreach (Enum value in Enum.GetValues(typeof(TEnum)))
            {
                if (input.HasFlag(value))
                    yield return (TEnum)value;
            }
        }

        ///<summary> Получить аттрибут из Enum </summary>
        public static string GetDescription<TEnum>(this TEnum enumValue) where TEnum : Enum
        {
            string retVal = enumValue.ToString();
            // A combined or undeclared value prints as text such as "A, B" or a number, finds no
            // field, and so comes back as that text.
            System.Reflection.FieldInfo field = enumValue.GetType().GetField(enumValue.ToString());
            if (field != null)
            {
                object[] attribs = field.GetCustomAttributes(typeof(DescriptionAttribute), true);
                if (attribs != null && attribs.Length > 0)
                    retVal = ((DescriptionAttribute)attribs[0]).Description;
            }
            return retVal;
        }
    }
}
