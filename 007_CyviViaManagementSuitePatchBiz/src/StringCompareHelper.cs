/*
 * Extension comparison treating null and empty as equal; otherwise null sorts before anything, and
 * other strings use culture-sensitive CompareTo.
 */
using System;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public static class StringCompareHelper
    {
        public static int CompareNullEqualsEmpty(this string first, string second)
        {
            if (String.IsNullOrEmpty(first) && String.IsNullOrEmpty(second))
            {
                return 0;
            }
            if (first == null && second != null)
            {
                return -1;
            }
            if (second == null && first != null)
            {
                return 1;
            }
            // Example: "" versus "a" reaches here and sorts first.
            return first.CompareTo(second);
        }
    }
}
