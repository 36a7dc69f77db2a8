/*
 * Exception that carries, along with its message, a list of platform names in AvailablePlatforms.
 */
using System;
using System.Collections.Generic;

namespace SimTargetManagement.Core
{
    public class MissingPlatformException : ApplicationException
    {
        /// <summary>
        /// Starts as an empty list, so readers get no null unless the setter is given one; no
        /// constructor fills it.
        /// </summary>
        private List<string> _availablePlatforms = new List<string>();
        public List<string> AvailablePlatforms
        {
            get { return _availablePlatforms; }
            set { _availablePlatforms = value; }
        }

        public MissingPlatformException()
        {
        }

        public MissingPlatformException(string message) : base(message)
        {
        }

        public MissingPlatformException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
