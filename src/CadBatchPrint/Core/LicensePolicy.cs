/*
 * Stateless license checks that judge server status strings, clock rollback, feature grants and
 * entitlement expiry, and build a lease file name from a DLL hash; since none keep state, they can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadBatchPrint.Core
{
    internal static class LicensePolicy
    {
        public static bool ShouldTryNextEndpoint(string status)
        {
            return string.Equals(status, "not_found", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "server_error", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "method_not_allowed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rollback holds only when now plus the allowed correction is still earlier than the
        /// trusted time: with trusted 10:00 and a 5 minute correction, now 09:54 gives true and
        /// 09:56 gives false.
        /// </summary>
        public static bool IsClockRollback(DateTime utcNow, DateTime trustedUtc, TimeSpan allowedCorrection)
        {
            return utcNow.ToUniversalTime().Add(allowedCorrection) < trustedUtc.ToUniversalTime();
        }

        public static bool HasFeature(IEnumerable<string> features, string requiredFeature)
        {
            return features != null && !string.IsNullOrWhiteSpace(requiredFeature) &&
                features.Any(value => string.Equals(value, requiredFeature, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null expiry never expires, and the skew moves the cutoff later: expiry 10:00 with a 2
        /// minute skew counts as expired from 10:02.
        /// </summary>
        public static bool IsEntitlementExpired(DateTime utcNow, DateTime? entitlementExpiresUtc, TimeSpan allowedClockSkew)
        {
            return entitlementExpiresUtc.HasValue &&
                entitlementExpiresUtc.Value.ToUniversalTime() <= utcNow.ToUniversalTime().Subtract(allowedClockSkew);
        }

        public static string RuntimeLeaseFileName(string dllSha256)
        {
            string normalized = (dllSha256 ?? string.Empty).Trim().ToLowerInvariant();
            // Normalizing first means uppercase input with surrounding spaces still passes as long
            // as it holds 64 hex digits.
            if (normalized.Length != 64 || normalized.Any(value => (value < '0' || value > '9') && (value < 'a' || value > 'f')))
                throw new ArgumentException("DLL SHA-256 must contain exactly 64 hexadecimal characters.", "dllSha256");
            return "signed-license-v3-" + normalized + ".dat";
        }
    }
}
