/*
 * Defines the content statuses with readable descriptions, plus an extension that reads any enum
 * value's DescriptionAttribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace QuariTro
{
    public static class QuarevelEnum
    {
        /// <summary>
        /// Returns the Description of the named member, or null when the value names no member, as
        /// with (ContentStatus)42, or when the member lacks the attribute. Example:
        /// ContentStatus.ToCheckIn gives "Changes not checked in".
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var enumType = value.GetType();

            var name = Enum.GetName(enumType, value);
            if (name != null)
            {
                var fieldInfo = enumType.GetField(name);
                if (fieldInfo != null)
                {
                    var attrib = Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attrib != null)
                        return attrib.Description;
                }
            }
            return null;
        }

        public enum ContentStatus
        {
            [Description("Check out requested")]
            RequestedOut,
            [Description("Checked out")]
            CheckedOut,
            [Description("Check in requested")]
            RequestedIn,
            [Description("Checked in")]
            CheckedIn,
            [Description("Changes not checked in")]
            ToCheckIn,
            [Description("Error")]
            Error
        }
    }
}
