/*
 * Small extension helpers: quoting a string, reading a registry value as text, cutting the hex
 * code from a Win32 error message, and collecting devices into a DeviceList.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Intel
{
    public static class Extensions
    {
        public static string WithQuotes(this string value)
        {
            return string.Format("\"{0}\"", value);
        }

        public static string GetValueOrEmptyString(this RegistryKey key, string valueName)
        {
            // A missing value, or one that is not a string, yields an empty string.
            return key.GetValue(valueName) as string ?? string.Empty;
        }

        public static string GetMessageOnly(this Win32Exception exception)
        {
            string message = exception.Message;

            // Group 1 takes the text before a parenthesized hex code of one to eight digits. A
            // message without such a code is returned unchanged.
            string regex = @"\s*(.*)\s*\(0x[0-9a-fA-F]{1,8}\)";

            if (Regex.IsMatch(message, regex))
            {
                return Regex.Match(message, regex).Groups[1].Value;
            }

            return message;
        }

        public static Intel.Tools.DeviceManager.DeviceList ToDeviceList(this System.Collections.Generic.IEnumerable<Intel.Tools.DeviceManager.Device> list)
        {
            Intel.Tools.DeviceManager.DeviceList returnValue = new Intel.Tools.DeviceManager.DeviceList();

            foreach (var item in list)
            {
                returnValue.Add(item);
            }

            return returnValue;
        }
    }
}
