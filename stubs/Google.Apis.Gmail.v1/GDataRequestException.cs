// Stand-in for Google.GData.Client's GDataRequestException, which NuGet does not serve here:
// BackupController logs its ResponseString when a backup fails with it.
using System;

namespace Google.GData.Client {
    public class GDataRequestException : Exception {
        public string ResponseString { get; set; }
    }
}
