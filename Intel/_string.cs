namespace Intel
{
    public static class _string
    {
        /// <summary>
        /// Indicates whether a specified string is null, empty, or consists only of white-space characters.
        /// </summary>
        /// <param name="value">The string to test.</param>
        /// <returns>true if the value parameter is null or System.String.Empty, or if value consists exclusively of white-space characters.</returns>
        public static bool IsNullOrWhiteSpace(string value)
        {
            // Trim removes the same white-space characters that string.IsNullOrWhiteSpace checks.
            return ((value == null) || (value.Trim().Length == 0));
        }
    }
}
