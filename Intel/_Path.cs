/*
 * Path helpers that join several path parts and read the Windows directory from the environment.
 */
using System;
using System.IO;

namespace Intel
{
    public static class _Path
    {
        /// <summary>
        /// Combines string arrays into a path.
        /// </summary>
        public static string Combine(params string[] paths)
        {
            string returnValue = string.Empty;

            for (int loop = 0; loop < paths.Length; loop++)
            {
                // Blank leading parts are replaced, not joined: Combine(null, "INF", "a.inf")
                // gives "INF\a.inf".
                if (_string.IsNullOrWhiteSpace(returnValue))
                {
                    returnValue = paths[loop];
                }
                else
                {
                    returnValue = Path.Combine(returnValue, paths[loop]);
                }
            }

            return returnValue;
        }

        public static string GetWindowsDirectory()
        {
            // Null when windir is not set.
            return Environment.GetEnvironmentVariable("windir");
        }
    }
}
