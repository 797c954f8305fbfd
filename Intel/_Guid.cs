using System;

namespace Intel
{
    static class _Guid
    {
        /// <summary>
        /// Initializes a new instance of the Guid structure using the value represented by the specified string.
        /// </summary>
        /// <param name="value">A string that contains a GUID in one of the following formats ('d' represents a hexadecimal digit whose case is ignored): 32 contiguous digits - dddddddddddddddddddddddddddddddd or 8-4-4-4-12 digits with hyphens - dddddddd-dddd-dddd-dddd-dddddddddddd.</param>
        public static Guid Parse(string value)
        {
            // Throws FormatException for text in none of the accepted formats, and
            // ArgumentNullException for null.
            return new Guid(value);
        }
    }
}
