/*
 * Exception that carries two lists, MissingPlatforms and MissingFiles, alongside its message; no
 * constructor fills them, so they must be populated after construction.
 */
using System;
using System.Collections.Generic;

namespace SimTargetManagement.Core
{
    public class MissingSourcesException : ApplicationException
    {
        /// <summary>
        /// Both lists start empty, not null, though either setter may still replace them with null.
        /// </summary>
        private List<string> _missingPlatforms = new List<string>();
        public List<string> MissingPlatforms
        {
            get { return _missingPlatforms; }
            set { _missingPlatforms = value; }
        }

        private List<string> _missingFiles = new List<string>();
        public List<string> MissingFiles
        {
            get { return _missingFiles; }
            set { _missingFiles = value; }
        }

        public MissingSourcesException()
        {
        }

        public MissingSourcesException(string message) : base(message)
        {
        }

        public MissingSourcesException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
