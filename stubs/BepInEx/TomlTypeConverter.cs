// Stand-in for BepInEx's value converter (BepInEx.Configuration.TomlTypeConverter): settings as
// config-file text and back, in the invariant culture (bool, numbers, enums, strings).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            // Any other type goes through Convert here, so Unity types such as Color or Vector3
            // are not written or read as BepInEx writes and reads them.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                var s = new StringBuilder();
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if (c == '\\' && i + 1 < value.Length) { c = value[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c; }
                    s.Append(c);
                }
                return s.ToString();
            }
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
