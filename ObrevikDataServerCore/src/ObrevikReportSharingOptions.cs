namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Class to hold report sharing information - path to directory with reports, automatic deleting etc.
    /// </summary>
    public class ObrevikReportSharingOptions
    {
        /// <summary>
        /// Gets or sets the path to main folder where store reports, JSON's.
        /// </summary>
        /// <value>
        /// The path to folder.
        /// </value>
        public string PathToFolder { get; set; }

        /// <summary>
        /// Gets or sets the maximum size of given folder.
        /// </summary>
        /// <value>
        /// The size of the max.
        /// </value>
        public int MaxSizeOfFolder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether automatic deleting is enabled or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if automatic deleting is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool AutoDeletingEnabled { get; set; }
    }
}
