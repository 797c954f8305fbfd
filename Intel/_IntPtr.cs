using System;
using System.Security;

namespace Intel
{
    internal static class _IntPtr
    {
        /// <summary>
        ///  This function exists to hide the difference between m32 and m64 IntPtr references.
        /// </summary>
        public static IntPtr Offset(IntPtr ptr, int offset)
        {
            if (IntPtr.Size == 8)
            {
                return new IntPtr(ptr.ToInt64() + offset);
            }

            return new IntPtr(ptr.ToInt32() + offset);
        }
    }
}
