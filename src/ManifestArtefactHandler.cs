/*
 * Holds an artefact's file ID, relative and expected paths, and its linked data row.
 */
using System.Data;

namespace LibMobileDeviceInterop
{
    class ManifestArtefactHandler
    {
        public string FileID { get; set; }
        public string RelativePath { get; set; }
        public string ExpectedPath { get; set; }
        public DataRow AssociatedRow { get; set; }
    }
}
