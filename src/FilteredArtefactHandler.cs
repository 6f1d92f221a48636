using System.Collections.Generic;

namespace LibMobileDeviceInterop
{
    /// <summary>
    /// Pairs a Manifest.db domain with the relative path suffixes used to select files for
    /// processing within it.
    /// </summary>
    internal class FilteredArtefactHandler
    {
        /// <summary>
        /// The 'domain' part of the FileID key in the iOS Manifest.db
        /// </summary>
        public string Domain { get; set; }
        /// <summary>
        /// An array of paths suffixes acting which act as filters
        /// If a file contains a relative path that contains, or relative to one of the path suffixes, it should be processed
        /// </summary>
        public List<string> RelativePaths { get; set; } = new List<string>();

        /// <param name="domain"></param>
        /// <param name="relativePaths">An array of path suffixes acting which act as filters
        /// If a file contains a relative path that contains, or relative to one of the path suffixes, it should be processed</param>
        public FilteredArtefactHandler(string domain, params string[] relativePaths)
        {
            Domain = domain;
            RelativePaths.AddRange(relativePaths);
        }
    }
}
