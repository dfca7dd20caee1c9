/*
 * A TabControl that paints its own tab strip: a flat card-coloured background, centred tab text in
 * the primary or muted colour, an accent bar under the selected tab and a divider below the strip.
 * Compact mode shrinks tab items to 1x1, drops padding and gives pages the whole client area, so
 * the strip is not drawn. ScaleControl rescales item size and padding, and DrawTab derives its bar
 * sizes from the current tab rectangle.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App.BatchPrint;

/// <summary>样式化标签栏</summary>
internal sealed class FlatTabControl : TabControl
{
    private bool compactMode;

    [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
    public bool CompactMode
    {
        get => compactMode;
        set
        {
            compactMode = value;
            // Leaving compact mode restores the constructor defaults, not any values scaled by
            // ScaleControl.
            ItemSize = value ? new Size( 1, 1 ) : new Size( 142, 46 );
            Padding = value ? Point.Empty : new Point( 18, 6 );
            Invalidate();
        }
    }

    /// <summary>
    /// In compact mode pages fill the whole client area instead of sitting below the tab strip.
    /// </summary>
    public override Rectangle DisplayRectangle => compactMode ? ClientRectangle : base.DisplayRectangle;

    public FlatTabControl()
    {
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size( 142, 46 );
        Padding = new Point( 18, 6 );
        Font = ControlFactory.CreateFont( 9.5f, FontStyle.Regular );
        // UserPaint routes all drawing through OnPaint; double buffering with AllPaintingInWmPaint
        // avoids flicker on redraw.
        SetStyle( ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true );
    }

    protected override void ScaleControl( SizeF factor, BoundsSpecified specified )
    {
        // Values are captured before base scaling and multiplied afterwards, e.g. factor 1.5 turns
        // 142x46 into 213x69.
        Size itemSize = ItemSize;
        Point padding = Padding;
        base.ScaleControl( factor, specified );
        ItemSize = new Size( (int)Math.Round( itemSize.Width * factor.Width ), (int)Math.Round( itemSize.Height * factor.Height ) );
        Padding = new Point( (int)Math.Round( padding.X * factor.Width ), (int)Math.Round( padding.Y * factor.Height ) );
    }

    protected override void OnPaint( PaintEventArgs e )
    {
        e.Graphics.Clear( ControlFactory.CardBack );
        if( compactMode )
            return;
        for( int index = 0; index < TabCount; index++ )
            DrawTab( e.Graphics, index );
    }

    protected override void OnDrawItem( DrawItemEventArgs e )
        => DrawTab( e.Graphics, e.Index );

    private void DrawTab( Graphics graphics, int index )
    {
        if( compactMode )
            return;
        if( index < 0 || index >= TabCount )
            return;
        Rectangle tabRect = GetTabRect( index );
        bool selected = index == SelectedIndex;
        using( SolidBrush backBrush = new SolidBrush( ControlFactory.CardBack ) )
            graphics.FillRectangle( backBrush, tabRect );
        TextRenderer.DrawText( graphics, TabPages[ index ].Text, Font, tabRect, selected ? ControlFactory.PrimaryColor : ControlFactory.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix );
        if( selected )
        {
            // Keeps the default 18/142 and 3/46 ratios at any size; at 213x69 the inset is 27 and
            // the bar 4 pixels (4.5 rounds to even), never below 1.
            int inset = Math.Max( 1, (int)Math.Round( tabRect.Width * 18d / 142d ) );
            int barHeight = Math.Max( 1, (int)Math.Round( tabRect.Height * 3d / 46d ) );
            using( SolidBrush barBrush = new SolidBrush( ControlFactory.PrimaryColor ) )
                graphics.FillRectangle( barBrush, tabRect.Left + inset, tabRect.Bottom - barHeight, tabRect.Width - inset * 2, barHeight );
        }
        // The divider spans the full width two pixels under the item height and is redrawn for
        // each tab.
        using( Pen borderPen = new Pen( ControlFactory.GridBorder ) )
            graphics.DrawLine( borderPen, 0, ItemSize.Height + 2, Width, ItemSize.Height + 2 );
    }
}
