using System.ComponentModel;

namespace Intel
{
    public static class Win32Error
    {
        /// <summary>
        /// The code and its system message, for example "0x00000005 Access is denied".
        /// </summary>
        public static string GetMessage(int errorCode)
        {
            return string.Format("0x{0:X8} {1}", errorCode, new Win32Exception(errorCode).GetMessageOnly());
        }
    }
}
