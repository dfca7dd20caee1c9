/*
 * Data types for a font check. Each FontRepairItem describes one style with a missing font, and
 * FontRepairReport collects the items together with question-mark and failure counts and renders a
 * text summary. FontStyleMapping holds the replacement chosen for a style, or a request to clear
 * its big font.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CadBatchPrint.Core
{
    /// <summary>单条字体异常。</summary>
    public sealed class FontRepairItem
    {
        public string StyleName;          // 受影响的样式名，如 Standard
        public string MissingFont;        // 缺失字体
        public string ReplacementFont;    // 将替换为
        public string Kind;               // 如 TrueType / BIGFONT / SHX
        /// <summary>
        /// Chooses the total that the item falls under: true counts toward ReplacementCount, false
        /// toward DeferredCount.
        /// </summary>
        public bool CanAutoRepair;
        public bool SymbolSensitive;      // 包含特殊符号，替换需确认
        public int AffectedTextCount;     // 使用该样式的文字对象数
        public string SymbolSample;       // 如 √⊥∥±
        public bool ClearMissingBigFont;
    }

    /// <summary>检查报告。</summary>
    public sealed class FontRepairReport
    {
        public readonly List<FontRepairItem> Items =
            new List<FontRepairItem>();
        /// <summary>
        /// ReplacementCount and DeferredCount split Items on CanAutoRepair, so together they equal
        /// Items.Count; both are recounted on every read.
        /// </summary>
        public int ReplacementCount
        {
            get { return Items.Count(x => x.CanAutoRepair); }
        }
        public int DeferredCount
        {
            get { return Items.Count(x => !x.CanAutoRepair); }
        }
        /// <summary>
        /// These three counts are set by the caller and are not derived from Items.
        /// </summary>
        public int LiteralQuestionTextCount;
        public int IsolatedQuestionCandidateTextCount;
        public int FailedCount;

        /// <summary>纯文本摘要。</summary>
        public string ToDisplayText(int maxItems = 30)
        {
            // Lists at most maxItems entries, then one line with the number left out; for example,
            // 35 items with the default of 30 show 30 and report 5 more.
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(
                "发现字体/样式异常 {0} 项；可安全处理 {1} 项，需原字体或人工确认 {2} 项，检查失败 {3} 项。",
                Items.Count, ReplacementCount, DeferredCount, FailedCount));
            foreach (FontRepairItem it in Items.Take(maxItems))
            {
                // The text count and symbol sample are appended only when present, so an item with
                // neither shows just its kind in the brackets.
                string detail = it.AffectedTextCount > 0
                    ? string.Format("，影响 {0} 个文字", it.AffectedTextCount)
                    : "";
                string sym = it.SymbolSensitive
                    ? "，含专用符号" + (string.IsNullOrWhiteSpace(it.SymbolSample) ? "" : " " + it.SymbolSample)
                    : "";
                sb.AppendLine("• [" + it.StyleName + "] " + it.MissingFont +
                    " → " + it.ReplacementFont + "（" + it.Kind + detail + sym + "）");
            }
            if (Items.Count > maxItems)
                sb.AppendLine(string.Format("……另有 {0} 项未展开。", Items.Count - maxItems));
            // Each question-mark note appears only for a positive count, and its leading newline
            // leaves a blank line before it.
            if (LiteralQuestionTextCount > 0)
                sb.AppendLine(string.Format(
                    "\n另发现 {0} 个文字对象的内容本身含连续问号或替代字符；这类字符信息可能已丢失，不能靠换字体可靠恢复。",
                    LiteralQuestionTextCount));
            if (IsolatedQuestionCandidateTextCount > 0)
                sb.AppendLine(string.Format(
                    "\n另发现 {0} 个文字对象含孤立问号；它可能是正常标点，也可能是编码/符号异常，仅列为人工复核候选，不自动猜测替换。",
                    IsolatedQuestionCandidateTextCount));
            return sb.ToString();
        }
    }

    /// <summary>字体映射。</summary>
    public sealed class FontStyleMapping
    {
        public string StyleName;
        public string MissingFont;
        public string ReplacementFont;
        public bool IsBigFont;
        /// <summary>清除缺失的 BIGFONT，而不是替换为其它大字体。</summary>
        public bool ClearBigFont;
    }
}
