/*
 * Produces a SHA-256 fingerprint of everything that shapes how one sheet renders: the source
 * snapshot and frozen dependencies, the resource and engine identities, the printer and plot
 * style, the sheet's geometry and overrides, and the print options with post-processing properties
 * removed. Changing any of these changes the hash, while changing only the removed settings leaves
 * it the same.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CadBatchPrint.Core
{
    /// <summary>生成可复用的图纸渲染指纹；输出目录和 PDF 分组等后处理设置不会进入指纹。</summary>
    public static class WorkbenchRenderSettings
    {
        public static JObject Normalize(object options)
        {
            if (options == null) throw new ArgumentNullException("options");
            // Options are serialized to a JSON object, and each listed name is removed if present;
            // absent names are ignored.
            var result = JObject.FromObject(options);
            foreach (string name in new[] { "UseSourceDirectory", "OutputDirectory", "PreserveDirectoryStructure",
                "PdfSplit", "SinglePdfNameTemplate", "CreatePdfBookmarks", "DrawingNumberPrefixOrder",
                "OpenOutputFolderAfterPrint" })
            {
                result.Remove(name);
            }
            return result;
        }

        public static string ComputeFingerprint(object options, PrintTaskSource source, PrintTaskSheet sheet,
            string printer, string effectivePlotStyle, string resourceIdentity, string engineIdentity)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (sheet == null) throw new ArgumentNullException("sheet");
            // Anonymous-type properties serialize in declaration order, so the same inputs produce
            // the same JSON text and thus the same hash.
            var payload = new
            {
                snapshot = source.SnapshotSha256, dependencies = source.FrozenDependencies,
                resources = resourceIdentity, engine = engineIdentity, options = Normalize(options),
                printer, style = effectivePlotStyle,
                sheet = new { sheet.SourceHandle, sheet.LayoutName, sheet.SpaceName, sheet.Bounds, sheet.BoundaryXY,
                    sheet.WidthMm, sheet.HeightMm, sheet.PaperLongMm, sheet.PaperShortMm, sheet.Rotation,
                    sheet.OutputOverride, sheet.PlotWholeLayout }
            };
            string json = JsonConvert.SerializeObject(payload);
            using (var hash = SHA256.Create())
            {
                // The result is 64 upper-case hex characters computed from the UTF-8 bytes of that
                // JSON.
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
            }
        }
    }
}
