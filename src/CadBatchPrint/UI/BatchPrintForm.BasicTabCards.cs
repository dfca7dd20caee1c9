/*
 * Builds three cards for the basic tab of the batch print form: recognition scope, page order and
 * output settings. Small static factories style the radio buttons, check boxes, cards and check
 * grids. Each Build method stores its controls in form fields, so the rest of the partial class
 * can read them and wire handlers to them. The Build methods have to run before anything that
 * reads those fields. SyncOrderPreview guards against the preview field still being null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CadBatchPrint.Annotations;
using CadBatchPrint.Settings;
using CadBatchPrint.Windows;
using Microsoft.Threading.Tasks;

namespace CadBatchPrint.UI {
    public partial class BatchPrintForm:Form {
        /// <summary>
        /// Stacks two rows in a shell. A fixed 56-pixel row holds the five wrapping scope radios,
        /// and the rest holds a six-row table. That table has two list sections, each with a label
        /// and an action strip. The two 50% rows split whatever height is left after the four fixed
        /// rows (20+34+20+34 = 108 pixels) take theirs. For example, 308 pixels of table height
        /// gives each list 100.
        /// </summary>
        private Panel BuildScopeCard() {
            var card=CompactCard("识别范围");
            var shell=new TableLayoutPanel { Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=1,RowCount=2,
                Padding=new System.Windows.Forms.Padding(0,2,0,0) };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute,56F));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
            var modeRows=new FlowLayoutPanel { Dock=System.Windows.Forms.DockStyle.Fill,
                WrapContents=true,AutoScroll=false };
            // All five radios share the modeRows parent, so WinForms keeps them mutually
            // exclusive. "Current space" starts checked.
            _rdoScopeCurrent=ScopeRadio("当前空间",true);
            _rdoScopeModel=ScopeRadio("模型空间");
            _rdoScopeLayout=ScopeRadio("布局空间");
            _rdoScopeBoth=ScopeRadio("模型 + 布局");
            _rdoScopeSelected=ScopeRadio("框选识别区域");
            foreach(var rb in new[]{_rdoScopeCurrent,_rdoScopeModel,_rdoScopeLayout,_rdoScopeBoth,
                _rdoScopeSelected})rb.Width=116;
            modeRows.Controls.AddRange(new Control[]{_rdoScopeCurrent,_rdoScopeModel,_rdoScopeLayout,
                _rdoScopeBoth,_rdoScopeSelected});
            shell.Controls.Add(modeRows,0,0);

            var main=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=1,RowCount=6};
            main.RowStyles.Add(new RowStyle(SizeType.Absolute,20F));
            main.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute,34F));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute,20F));
            main.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute,34F));
            main.Controls.Add(AppTheme.Label("已框选识别区域（可连续添加）",8.5f,true,AppTheme.Muted),0,0);
            _lstSelectedAreas = new ListBox { Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,
                Font=AppTheme.Font(8.5f),IntegralHeight=false,BackColor=Color.FromArgb(248,250,252) };
            main.Controls.Add(_lstSelectedAreas,0,1);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,
                Padding=new Padding(0,2,0,0)};
            // The buttons are 28 pixels tall, so with the strip's 2-pixel top padding they fit
            // inside the 34-pixel action row.
            var pick=AppTheme.Button("连续框选",true,94);
            pick.Height=28;
            var remove=AppTheme.Button("删除",false,66);
            remove.Height=28;
            var clear=AppTheme.Button("清空",false,66);
            clear.Height=28;
            // Picking is routed to OnPickPrintArea. Remove and clear go through lambdas because
            // RemoveSelectedArea and ClearSelectedAreas do not take the event-handler signature.
            pick.Click+=OnPickPrintArea;
            remove.Click+=(s,e)=>RemoveSelectedArea();
            clear.Click+=(s,e)=>ClearSelectedAreas();
            actions.Controls.AddRange(new Control[]{pick,remove,clear});
            main.Controls.Add(actions,0,2);

            // 图框图层 / 块名选择
            main.Controls.Add(AppTheme.Label("指定图框图层/块（为空=智能识别全部）",8.5f,true,
                AppTheme.Muted),0,3);
            _lstSelectedSources = new ListBox { Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,
                Font=AppTheme.Font(8.5f),IntegralHeight=false,BackColor=Color.FromArgb(248,250,252) };
            main.Controls.Add(_lstSelectedSources,0,4);
            var srcActions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,
                Padding=new Padding(0,2,0,0)};
            var pickLayer=AppTheme.Button("选择图层/块",true,104);
            pickLayer.Height=28;
            // The layer and block check boxes both start checked. They sit in the same strip as
            // the pick button and are reachable through their fields.
            _chkPickFrameLayers=OptionCheck("层");
            _chkPickFrameLayers.Checked=true;
            _chkPickFrameLayers.Margin=new Padding(0,3,2,0);
            _chkPickFrameBlocks=OptionCheck("块");
            _chkPickFrameBlocks.Checked=true;
            _chkPickFrameBlocks.Margin=new Padding(0,3,4,0);
            var clearSrc=AppTheme.Button("清空",false,64);
            clearSrc.Height=28;
            pickLayer.Click+=OnPickFrameSources;
            clearSrc.Click+=(s,e)=>ClearFrameSources();
            srcActions.Controls.AddRange(new Control[]{pickLayer,_chkPickFrameLayers,
                _chkPickFrameBlocks,clearSrc});
            main.Controls.Add(srcActions,0,5);
            shell.Controls.Add(main,0,1);
            // Docking is laid out from the back of the z-order forward. Bringing the Fill shell to
            // the front makes it take only the space left after the card's existing children, such
            // as its title, are docked, rather than lying under them.
            card.Controls.Add(shell);
            shell.BringToFront();
            return card;
        }

        /// <summary>
        /// Shared by the scope card and the order card. Only the caller that passes selected=true
        /// starts checked.
        /// </summary>
        private static RadioButton ScopeRadio(string text,bool selected=false) {
            return new RadioButton { Text=text,Checked=selected,AutoSize=true,
                Font=AppTheme.Font(9),ForeColor=AppTheme.Text,
                Margin=new Padding(2,3,0,3),Height=24 };
        }

        /// <summary>
        /// Lays out a 2x2 grid of order options (two fixed 26-pixel rows in a 174x52 box) above a
        /// 152x120 preview, in a top-down flow. One delegate is hooked to all four controls, so any
        /// change redraws the preview.
        /// </summary>
        private Panel BuildOrderCard() {
            var card=CompactCard("打印顺序");
            var pageOrder=new FlowLayoutPanel { Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,
                WrapContents=false,Padding=new Padding(2,1,0,0) };
            _rdoRowFirst=ScopeRadio("先行后列",true);
            _rdoColFirst=ScopeRadio("先列后行");
            _chkRightToLeft=OptionCheck("从右到左");
            _chkBottomToTop=OptionCheck("从下到上");
            var orderGrid=new TableLayoutPanel{Width=174,Height=52,ColumnCount=2,RowCount=2,
                Margin=new Padding(0)};
            orderGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            orderGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            orderGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,26F));
            orderGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,26F));
            foreach(var control in new Control[]{_rdoRowFirst,_rdoColFirst,
                _chkRightToLeft,_chkBottomToTop})control.Margin=new Padding(0,1,0,0);
            orderGrid.Controls.Add(_rdoRowFirst,0,0);
            orderGrid.Controls.Add(_rdoColFirst,1,0);
            orderGrid.Controls.Add(_chkRightToLeft,0,1);
            orderGrid.Controls.Add(_chkBottomToTop,1,1);
            _orderPreview=new OrderPreviewPanel { Width=152,Height=120,
                Margin=new Padding(2,2,0,0) };
            EventHandler sync=(s,e)=>SyncOrderPreview();
            // Moving the radio choice unchecks one radio and checks the other, so the handler runs
            // twice. Each run only re-reads state and repaints.
            _rdoRowFirst.CheckedChanged+=sync;_rdoColFirst.CheckedChanged+=sync;
            _chkRightToLeft.CheckedChanged+=sync;_chkBottomToTop.CheckedChanged+=sync;
            pageOrder.Controls.AddRange(new Control[]{orderGrid,_orderPreview});
            // "Row first" was checked before the handlers were attached, so no CheckedChanged
            // fired for it. This call brings the preview in line with the defaults.
            SyncOrderPreview();
            card.Controls.Add(pageOrder);
            pageOrder.BringToFront();
            return card;
        }
        /// <summary>
        /// Copies the order choices into the preview and asks it to repaint. A missing radio counts
        /// as row-first and missing check boxes count as unchecked, so calling this before the card
        /// exists is harmless. For example, column-first plus right-to-left gives RowFirst=false,
        /// ReverseHorizontal=true and BottomToTop=false.
        /// </summary>
        private void SyncOrderPreview() {
            if(_orderPreview==null)return;
            _orderPreview.RowFirst=_rdoRowFirst==null||_rdoRowFirst.Checked;
            _orderPreview.ReverseHorizontal=_chkRightToLeft!=null&&_chkRightToLeft.Checked;
            _orderPreview.BottomToTop=_chkBottomToTop!=null&&_chkBottomToTop.Checked;
            _orderPreview.Invalidate();
        }

        /// <summary>
        /// Eight rows alternate between 24-pixel labels and 38-pixel control rows, 248 pixels in
        /// all. The four pairs are printer, plot style, scale mode and oversize handling.
        /// </summary>
        private Panel BuildOutputCard() {
            var card=CompactCard("输出设置");
            var output=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,
                Padding=new Padding(0,4,0,0)};
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,24F));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,38F));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,24F));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,38F));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,24F));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,38F));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,24F));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute,38F));
            output.Controls.Add(AppTheme.Label("打印设备",8.5f,true,AppTheme.Muted),0,0);
            var hardwareRow=new FlowLayoutPanel { Dock=DockStyle.Fill,WrapContents=false,Margin=new Padding(0) };
            _cboPrinter=AppTheme.ComboBox(150);
            // Called right after _cboPrinter is assigned, so this must stay below the ComboBox
            // creation.
            PopulatePrinters();
            var installPlotters=AppTheme.Button("专用PC3",true,72);
            installPlotters.Height=32;
            installPlotters.Margin=new Padding(6,2,0,0);
            installPlotters.Click+=OnInstallDedicatedPlotters;
            var managePlotters=AppTheme.Button("管理",false,52);
            managePlotters.Height=32;
            managePlotters.Margin=new Padding(6,2,0,0);
            managePlotters.Click+=OnManagePlotters;
            hardwareRow.Controls.AddRange(new Control[]{_cboPrinter,installPlotters,managePlotters});
            output.Controls.Add(hardwareRow,0,1);
            output.Controls.Add(AppTheme.Label("打印样式",8.5f,true,AppTheme.Muted),0,2);
            var styleRow=new FlowLayoutPanel { Dock=DockStyle.Fill,WrapContents=false,Margin=new Padding(0) };
            // PopulateStyles likewise follows the assignment of _cboStyle.
            _cboStyle=AppTheme.ComboBox(188);PopulateStyles();
            var installStyles=AppTheme.Button("专用CTB",true,76);
            installStyles.Height=32;
            installStyles.Margin=new Padding(6,2,0,0);
            installStyles.Click+=OnInstallDedicatedPlotStyles;
            _tips.SetToolTip(installStyles,"安装或修复春晖原色、彩色线宽、黑白、蓝图和黑白淡显 50% 打印样式。");
            styleRow.Controls.AddRange(new Control[]{_cboStyle,installStyles});
            output.Controls.Add(styleRow,0,3);
            output.Controls.Add(AppTheme.Label("比例样式",8.5f,true,AppTheme.Muted),0,4);
            var scaleRow=new FlowLayoutPanel { Dock=DockStyle.Fill,WrapContents=false,Margin=new Padding(0) };
            _cboPaperSizing=AppTheme.ComboBox(116);
            // Index 0 is automatic scale, 1 is fixed scale and 2 is fixed paper size. Code that
            // reads SelectedIndex depends on this order.
            _cboPaperSizing.Items.AddRange(new object[]{"自动比例","固定比例","固定图幅"});
            _cboPaperSizing.SelectedIndex=0;
            _cboFixedScale=AppTheme.ComboBox(92);
            _cboFixedScale.Items.AddRange(new object[]{"1:1","1:2","1:5","1:10","1:20","1:25","1:30",
                "1:50","1:75","1:100","1:150","1:200","1:250","1:500","1:1000"});
            // Selection matches the string item "1:100". DropDown style also lets the user type a
            // ratio that is not in the list, so the box's Text can differ from every item.
            _cboFixedScale.SelectedItem="1:100";
            _cboFixedScale.DropDownStyle=ComboBoxStyle.DropDown;
            // SelectedIndex was set to 0 before the change handler is attached, so
            // UpdatePaperModeControls has not run yet. The fixed-scale and fixed-paper boxes are
            // disabled here by hand to match automatic mode.
            _cboFixedScale.Enabled=false;
            _cboFixedPaper=AppTheme.ComboBox(78);
            _cboFixedPaper.Items.AddRange(new object[]{"A4","A3","A2","A1","A0"});
            _cboFixedPaper.SelectedItem="A3";_cboFixedPaper.Enabled=false;
            _cboPaperSizing.SelectedIndexChanged+=(s,e)=>UpdatePaperModeControls();
            scaleRow.Controls.Add(_cboPaperSizing);
            scaleRow.Controls.Add(_cboFixedScale);
            scaleRow.Controls.Add(_cboFixedPaper);
            output.Controls.Add(scaleRow,0,5);
            output.Controls.Add(AppTheme.Label("图纸超过打印机纸张时",8.5f,true,AppTheme.Muted),0,6);
            _cboOversizeHandling=AppTheme.ComboBox(270);
            _cboOversizeHandling.Items.AddRange(new object[]{"等比缩小到可用纸张",
                "保持原比例并裁切","提示并停止打印"});
            // Defaults to shrinking proportionally to the usable paper. The other two choices are
            // keeping the scale and clipping, or prompting and stopping.
            _cboOversizeHandling.SelectedIndex=0;
            output.Controls.Add(_cboOversizeHandling,0,7);
            card.Controls.Add(output);output.BringToFront();
            return card;
        }
        /// <summary>
        /// Base check-box style. Its 6-pixel top margin lines it up with buttons in flow rows.
        /// </summary>
        private static CheckBox OptionCheck(string text) {
            return new CheckBox { Text=text,AutoSize=true,Font=AppTheme.Font(9),
                ForeColor=AppTheme.Text,Margin=new Padding(2,6,0,3) };
        }
        /// <summary>
        /// Same check box with tighter vertical margins, for dense grids.
        /// </summary>
        private static CheckBox CompactOption(string text) {
            var option=OptionCheck(text);option.Margin=new Padding(2,2,0,1);return option;
        }
        /// <summary>
        /// Applies compact padding and margin to a themed card. If the card already has a child,
        /// the first one is set to 28 pixels tall.
        /// </summary>
        private static Panel CompactCard(string title) {
            var card=AppTheme.Card(title);
            card.Padding=new Padding(10,8,10,8);card.Margin=new Padding(6);
            if(card.Controls.Count>0)card.Controls[0].Height=28;
            return card;
        }
        /// <summary>
        /// Places the check boxes row by row in two equal columns, with 22-pixel rows. The row
        /// count is the number of options halved and rounded up. For example, 5 options give 3 rows
        /// and a 66-pixel height, and option 4 lands in column 0, row 2. An empty array gives 0
        /// rows and height 0.
        /// </summary>
        private static TableLayoutPanel CompactCheckGrid(params CheckBox[] options) {
            var rows=(options.Length+1)/2;
            var grid=new TableLayoutPanel{Width=400,Height=rows*22,ColumnCount=2,RowCount=rows,
                Margin=new Padding(2,0,0,1)};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            for(int row=0;row<rows;row++)grid.RowStyles.Add(new RowStyle(SizeType.Absolute,22F));
            for(int index=0;index<options.Length;index++) {
                // Each option's margin is overwritten, so any margin set by the caller is lost.
                options[index].Margin=new Padding(0,1,0,0);
                grid.Controls.Add(options[index],index%2,index/2);
            }
            return grid;
        }
    }
}
