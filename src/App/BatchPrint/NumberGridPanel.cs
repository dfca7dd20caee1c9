/*
 * Draws a 3×3 grid numbered 1 to 9 to show the order in which cells are visited. rowMajor fills
 * across rows first, otherwise down columns, and the mirror flags reverse the column or row
 * direction. The numbers are worked out into an array on each paint, then drawn cell by cell.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App.BatchPrint
{
    internal sealed class NumberGridPanel : Panel
    {
        public bool mirrorColumns;
        public bool mirrorRows;
        public bool rowMajor = true;

        public NumberGridPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            BorderStyle = BorderStyle.None;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // Cells fit the smaller dimension after a 22 px margin, never below 25 px, and the
            // grid is centred with at least an 8 px inset; a 200×150 panel gives 42 px cells, a
            // 126 px grid, left 37 and top 12.
            int cellSize = System.Math.Max(25, System.Math.Min((Width - 22) / 3, (Height - 22) / 3));
            int gridSize = cellSize * 3;
            int left = System.Math.Max(8, (Width - gridSize) / 2);
            int top = System.Math.Max(8, (Height - gridSize) / 2);

            int[] numbers = new int[9];
            int next = 1;

            // Both branches store into numbers[row * 3 + column]: row-major with mirrorColumns
            // gives a top row of 3 2 1, and column-major without mirrors gives 1 4 7.
            if (this.rowMajor)
            {
                for (int i = 0; i < 3; i++)
                {
                    int row = this.mirrorRows ? 2 - i : i;
                    for (int j = 0; j < 3; j++)
                    {
                        int column = this.mirrorColumns ? 2 - j : j;
                        numbers[row * 3 + column] = next++;
                    }
                }
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    int column = this.mirrorColumns ? 2 - i : i;
                    for (int j = 0; j < 3; j++)
                    {
                        int row = this.mirrorRows ? 2 - j : j;
                        numbers[row * 3 + column] = next++;
                    }
                }
            }

            using (var borderPen = new Pen(Color.FromArgb(100, 116, 139), 1f))
            using (var cellBrush = new SolidBrush(Color.FromArgb(248, 250, 252)))
            using (var textBrush = new SolidBrush(ControlFactory.TextDark))
            using (var font = ControlFactory.CreateFont(10f, FontStyle.Bold))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                for (int row = 0; row < 3; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        // Each cell is drawn 3 px smaller than its slot, which leaves a gap
                        // between cells.
                        var cell = new Rectangle(
                            left + column * cellSize,
                            top + row * cellSize,
                            cellSize - 3,
                            cellSize - 3);

                        e.Graphics.FillRectangle(cellBrush, cell);
                        e.Graphics.DrawRectangle(borderPen, cell);
                        e.Graphics.DrawString(
                            numbers[row * 3 + column].ToString(),
                            font,
                            textBrush,
                            cell,
                            format);
                    }
                }
            }
        }
    }
}
