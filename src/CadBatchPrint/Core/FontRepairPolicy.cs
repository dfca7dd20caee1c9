/*
 * Decides whether a text style's missing big font may be dropped instead of replaced: the answer
 * is yes only when all six conditions line up, and any one failing condition keeps the big font.
 */
namespace CadBatchPrint.Core
{
    public static class FontRepairPolicy
    {
        /// <summary>
        /// 只有普通字体可用、原 BIGFONT 确实缺失、未指定首选大字体、样式确有文字引用，
        /// 且这些文字不含非 ASCII 字形或专用符号时，才允许移除该样式缺失的 BIGFONT。
        /// </summary>
        public static bool CanClearStaleBigFont(
            bool normalFontMissing,
            bool exactBigFontAvailable,
            bool preferredBigFontRequested,
            int affectedTextCount,
            bool hasNonAsciiGlyph,
            bool symbolSensitive)
        {
            return !normalFontMissing &&
                !exactBigFontAvailable &&
                !preferredBigFontRequested &&
                affectedTextCount > 0 &&
                !hasNonAsciiGlyph &&
                !symbolSensitive;
        }
    }
}
