/*
 * Describes one file reported as a false positive; FpReportService serializes a list of these to
 * JSON for its "fp" attachment.
 */
using PRIBETIX.SDK;

namespace PRIBETIX.UI.Services
{
    public class FalsePositiveObject
    {
        public string ObjectPath { get; set; }
        
        public string Md5 { get;set; }
        
        public string Detection { get; set; }

        public string Publisher { get; set; }

        public uint Size { get; set; }

        public string FpSource { get; set; }
    }
}
