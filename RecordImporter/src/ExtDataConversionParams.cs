namespace RecordImporter
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Additional parameters for the conversion of the external dataset to an internal data section.
    /// </summary>
    public class ExtDataConversionParams
    {
        /// <summary>
        /// The necessary fields to include separate from the fields that were selected 
        /// by the user for the export of the source data.
        /// </summary>
        public IList<string> AdditionalFields { get; set; }

        /// <summary>
        /// The outputted file needs to go somewhere. This is true is work needs to done to
        /// transform data into a file to be consumed by another process.
        /// </summary>
        public string OutputFolderPath { get; set; }

        /// <summary>
        /// File name with no folder path, just the file name. 
        /// </summary>
        public string OutputFileName { get; set; }

    }
}
