/*
 * Mutable holder for the result of a license check, set property by property with no validation;
 * its dates are nullable, so any of them can be absent, and Features starts as an empty list
 * rather than null.
 */
using System.Collections.Generic;

namespace CadBatchPrint.Core
{
    internal sealed class LicenseStatus
    {
        public bool IsValid { get; set; }
        public string StateText { get; set; }
        public string Customer { get; set; }
        public string LicenseId { get; set; }
        public string Edition { get; set; }
        public System.DateTime? ExpiresUtc { get; set; }
        public System.DateTime? EntitlementExpiresUtc { get; set; }
        public string Detail { get; set; }
        public string ServerStatus { get; set; }
        public System.DateTime? NextBindUtc { get; set; }
        public bool CanUnbind { get; set; }
        public List<string> Features { get; set; } = new List<string>();
    }
}
