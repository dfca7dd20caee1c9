using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Analysis;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadBatchPrint
{
    /// <summary>
    /// Frame reports of one drawing for the scan commands, built on the recognition: the sheet
    /// index lists each recognised sheet on one line; the drawing report adds the recognition's
    /// own report lines and messages.
    /// </summary>
    internal static class DrawingReport
    {
        public static string BuildDrawingReport(Database db, string name)
        {
            List<SheetInfo> sheets = Recognise(db);
            StringBuilder report = new StringBuilder();
            report.AppendLine(name);
            report.AppendLine(sheets.Count.ToString(CultureInfo.InvariantCulture));
            AppendSheets(report, sheets);
            // The recognition clears and refills both lists on every run, so they belong to this
            // drawing.
            foreach (string line in EntityGrouper.ReportLines) report.AppendLine(line);
            foreach (string line in EntityGrouper.InfoMessages) report.AppendLine(line);
            return report.ToString();
        }

        public static string BuildSheetIndex(Database db, string path)
        {
            List<SheetInfo> sheets = Recognise(db);
            StringBuilder index = new StringBuilder();
            index.AppendLine(path);
            AppendSheets(index, sheets);
            return index.ToString();
        }

        /// <summary>
        /// The same steps as the folder scan: analyse, drop overlapping candidates, then read each
        /// sheet's number and name from the drawing.
        /// </summary>
        private static List<SheetInfo> Recognise(Database db)
        {
            List<SheetInfo> sheets = EntityGrouper.FilterCandidates(EntityGrouper.AnalyzeDatabase(db, new SizingOptions()));
            LabelAssigner.AssignLabels(db, sheets);
            return sheets;
        }

        /// <summary>
        /// One tab-separated line per sheet: position, space, number, name, paper, frame width and
        /// height, and the frame's extents.
        /// </summary>
        private static void AppendSheets(StringBuilder text, List<SheetInfo> sheets)
        {
            for (int i = 0; i < sheets.Count; i++)
            {
                SheetInfo sheet = sheets[i];
                text.AppendLine(string.Join("\t",
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(sheet.Subtitle) ? sheet.LayoutName : sheet.Subtitle,
                    sheet.Status,
                    sheet.StatusText,
                    sheet.PaperSize,
                    Number(sheet.Width),
                    Number(sheet.Height),
                    Number(sheet.Extents.MinPoint.X),
                    Number(sheet.Extents.MinPoint.Y),
                    Number(sheet.Extents.MaxPoint.X),
                    Number(sheet.Extents.MaxPoint.Y)));
            }
        }

        private static string Number(double value)
        {
            return System.Math.Round(value, 2).ToString(CultureInfo.InvariantCulture);
        }
    }
}
