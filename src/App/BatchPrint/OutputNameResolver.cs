/*
 * Chooses the name used for output and tells whether a chosen name counts as custom.
 */
using System;
using Resources;

namespace App.BatchPrint
{
    public static class OutputNameResolver
    {
        public static string ResolveOutputName(string name, bool useName, string source, bool keepName)
        {
            var resolved = useName ? (name ?? LazyStrings.GetString423()) : LazyStrings.DefaultOutputName();
            // A name with the reserved prefix always maps to the fixed replacement, before the
            // source is checked.
            if (resolved.StartsWith(LazyStrings.ReservedNamePrefix(), StringComparison.Ordinal)) return LazyStrings.ReservedNameReplacement();
            var hasSource = !string.IsNullOrWhiteSpace(source) && !source.StartsWith(LazyStrings.GetString425(), StringComparison.OrdinalIgnoreCase);
            // The fallback is used only when naming is on, the name has this prefix, a usable
            // source is given and keepName is false.
            return useName && resolved.StartsWith(LazyStrings.LoadString439(), StringComparison.Ordinal) && hasSource && !keepName ? LazyStrings.FallbackOutputName() : resolved;
        }

        public static bool IsCustomName(bool enabled, string name)
        {
            return enabled && !string.Equals(name, LazyStrings.FallbackOutputName(), StringComparison.Ordinal);
        }
    }
}
