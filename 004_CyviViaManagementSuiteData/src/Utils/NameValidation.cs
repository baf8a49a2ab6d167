/*
 * Checks whether a proposed name is non-empty and free of every character in IllegalCharsList, and
 * can also report which of those characters it contains. Both Validate overloads share DoValidate.
 */
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data.Utils
{
    public class NameValidation
    {
        public List<char> IllegalCharsList = new List<char>(
            new char[] {
                '/', '\\', ':', '*', '?', '"', '<', '>', '|', '\''
                });

        /// <summary>
        /// Rebuilt from the public list on each access, so changes to IllegalCharsList apply to the
        /// next check.
        /// </summary>
        private char[] IllegalChars
        {
            get
            {
                return IllegalCharsList.ToArray();
            }
        }

        public bool Validate(string proposedName)
        {
            return DoValidate(proposedName);
        }

        public bool Validate(string proposedName, out char[] illegalChars)
        {
            illegalChars = null;
            var retval = DoValidate(proposedName);
            if(!retval)
            {
                // Example: "a:b?c" fails and illegalChars becomes [':', '?'] in list order; a null
                // or empty name fails with an empty array.
                illegalChars = GetIllegalChars(proposedName ?? string.Empty);
            }
            return retval;
        }

        private bool DoValidate(string proposedName)
        {
            if (string.IsNullOrEmpty(proposedName) ||
                -1 != proposedName.IndexOfAny(IllegalChars))
            {
                return false;
            }
            return true;
        }

        private char[] GetIllegalChars(string proposedName)
        {
            List<char> listIllegalChars = new List<char>();
            foreach(char c in IllegalChars)
            {
                if (-1 != proposedName.IndexOf(c))
                {
                    listIllegalChars.Add(c);
                }
            }
            return listIllegalChars.ToArray();
        }

    }
}
