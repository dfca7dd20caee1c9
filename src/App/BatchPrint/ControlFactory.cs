/*
 * Builds the styled WinForms controls for the batch-print window. It holds one palette of static
 * colours and a font helper that every other factory method calls. It also has factories for
 * buttons, labels, combo boxes and titled card panels, plus a grid styler. Each factory returns a
 * new control that the caller must add to a parent, while StyleGrid changes an existing grid in
 * place. Because all fonts come from CreateFont, the face name is set in one place and only size
 * and style vary from control to control.
 */
using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace App.BatchPrint
{
    internal static class ControlFactory
    {
        /// <summary>
        /// The colours are static readonly fields rather than constants because Color is a struct
        /// built at run time. Changing one here restyles every control that reads it.
        /// </summary>
        internal static readonly Color PageBackColor = Color.FromArgb(244, 246, 249);
        internal static readonly Color CardBack = Color.White;
        internal static readonly Color PrimaryColor = Color.FromArgb(24, 44, 73);
        internal static readonly Color HoverBack = Color.FromArgb(40, 62, 90);
        internal static readonly Color HoverSoft = Color.FromArgb(232, 239, 248);
        internal static readonly Color TextDark = Color.FromArgb(15, 23, 42);
        internal static readonly Color MutedText = Color.FromArgb(100, 116, 139);
        internal static readonly Color GridBorder = Color.FromArgb(226, 232, 240);
        internal static readonly Color SuccessColor = Color.FromArgb(22, 163, 74);
        internal static readonly Color ErrorColor = Color.FromArgb(220, 38, 38);

        /// <summary>
        /// Size is in points because of GraphicsUnit.Point, so 9f gives a 9-point face. Each call
        /// creates a new Font object that the receiving control keeps.
        /// </summary>
        internal static Font CreateFont(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(LazyStrings.GetString89(), size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// A primary button gets the dark fill, white text and a darker hover colour. Any other
        /// button gets a white fill, dark text, a light border and a pale blue hover. AutoSize is
        /// off, so long text never widens the button past the given width.
        /// </summary>
        internal static Button CreateButton(string text, bool primary = false, int width = 108)
        {
            Button button = new Button
            {
                Text = text,
                Width = width,
                Height = 38,
                AutoSize = false,
                Cursor = Cursors.Hand,
                Font = CreateFont(9f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? PrimaryColor : CardBack,
                ForeColor = primary ? Color.White : TextDark,
                Margin = new Padding(0, 0, 10, 0),
                Padding = new Padding(4, 0, 4, 0),
                UseVisualStyleBackColor = false
            };
            button.TextAlign = ContentAlignment.MiddleCenter;
            // These FlatAppearance settings only take effect because FlatStyle is Flat. On primary
            // buttons the border colour matches the fill, so the button reads as borderless.
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? PrimaryColor : GridBorder;
            button.FlatAppearance.MouseOverBackColor = primary ? HoverBack : HoverSoft;
            button.FlatAppearance.MouseDownBackColor = primary ? HoverBack : Color.FromArgb(219, 234, 254);
            return button;
        }

        /// <summary>
        /// A null color falls back to TextDark. A transparent back colour lets the card or header
        /// behind the label show through. With AutoSize on, callers only need to set Location.
        /// </summary>
        internal static Label CreateLabel(string text, float size = 9f, bool bold = false, Color? color = null)
        {
            Label label = new Label { Text = text, AutoSize = true };
            label.Font = CreateFont(size, bold ? FontStyle.Bold : FontStyle.Regular);
            label.ForeColor = color.HasValue ? color.GetValueOrDefault() : TextDark;
            label.BackColor = Color.Transparent;
            return label;
        }

        /// <summary>
        /// DropDownList blocks typing, so the box can only hold values from its Items list.
        /// </summary>
        internal static ComboBox CreateComboBox(int width = 260)
        {
            return new ComboBox
            {
                Width = width,
                Height = 32,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Font = CreateFont(9f, FontStyle.Regular),
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = TextDark,
                Margin = new Padding(0, 2, 0, 4),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
        }

        /// <summary>
        /// The card is a GroupPanel returned as a Panel. Its header docks to the top at 38 pixels
        /// with only a title, or 58 with a subtitle. The subtitle sits at y=29, below the 11-point
        /// bold title.
        /// </summary>
        internal static Panel CreateCardPanel(string title, string subtitle = null)
        {
            GroupPanel card = new GroupPanel
            {
                Dock = DockStyle.Fill,
                BackColor = CardBack,
                Padding = new Padding(20, 18, 20, 18),
                Margin = new Padding(8)
            };
            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = string.IsNullOrEmpty(subtitle) ? 38 : 58
            };
            Label titleLabel = CreateLabel(title, 11f, true, null);
            titleLabel.Location = new Point(0, 0);
            header.Controls.Add(titleLabel);
            if (!string.IsNullOrEmpty(subtitle))
            {
                Label subtitleLabel = CreateLabel(subtitle, 8.5f, false, MutedText);
                subtitleLabel.Location = new Point(0, 29);
                header.Controls.Add(subtitleLabel);
            }
            card.Controls.Add(header);
            return card;
        }

        /// <summary>
        /// Turning off EnableHeadersVisualStyles is what lets the custom header colours and font
        /// show. Headers are fixed at 42 pixels and cells draw only horizontal lines. Row height
        /// comes from RowTemplate, so it only applies to rows added after this call.
        /// </summary>
        internal static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = CardBack;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = GridBorder;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeight = 42;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 41, 59);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = CreateFont(9f, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
            grid.DefaultCellStyle.BackColor = CardBack;
            grid.DefaultCellStyle.ForeColor = TextDark;
            grid.DefaultCellStyle.Font = CreateFont(9f, FontStyle.Regular);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
            grid.DefaultCellStyle.SelectionForeColor = TextDark;
            grid.DefaultCellStyle.Padding = new Padding(6, 2, 6, 2);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            grid.RowTemplate.Height = 34;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        }
    }
}
