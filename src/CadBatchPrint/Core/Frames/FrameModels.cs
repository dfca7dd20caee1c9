/*
 * Holds the plain data of frame detection: a mutable record for one detected sheet frame with its
 * source, space, bounds, millimetre size, matched paper, evidence flags, confidence and reasons;
 * an options object of switches, wildcard name patterns and numeric thresholds with defaults; a
 * progress report; and a rectangle picked for printing in one space. Fields are public and
 * unchecked, so any range rule lives in the code that reads them, such as FrameGeometry for the
 * tolerance, scale, aspect and unit settings.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    public class FrameCandidate
    {
        public ObjectId SourceId;
        public ObjectId LayoutId;
        public string SpaceName;
        public FrameSource Source;
        public FrameCandidateGrade Grade;
        public FrameSourceKind SourceKind;
        public string Name;
        public string Layer;
        public string LayoutName;
        public string BlockName;
        public string LayerName;
        public string Handle;
        public double[] BoundaryXY;
        public Extents3d Bounds;
        public double WidthMm;
        public double HeightMm;
        public string PaperLabel;
        public double PaperShortMm;
        public double PaperLongMm;
        public string PlotStyle;
        public SheetSizingOverride OutputOverride;
        public bool PlotWholeLayout;
        public bool IsClosedFrameShape;
        public bool HasEmbeddedSheetEvidence;
        public bool HasTitleBackedOuterEvidence;
        public bool HasRepeatedPanelEvidence;
        public bool RecoveredFromBlockContentExtents;
        public bool IsIndexedLineAddition;
        public bool NeedsIndexedLineEvidence;
        public bool HasPairedLineBorderEvidence;
        public bool IsEmpty;
        public bool IsManual;
        public double Confidence;
        public string DetectReason;
        public string DecisionReason;
        /// <summary>
        /// Starts as an empty list, so reasons can be appended without a null check.
        /// </summary>
        public List<string> RejectReasons = new List<string>();
        // 元数据
        public string DrawingNo;
        public string DrawingName;
        public string Note;
        public double Rotation;
        /// <summary>
        /// Recomputed from Bounds on each access and given in drawing units, unlike Area.
        /// </summary>
        public Point2d Center => new Point2d(
            (Bounds.MinPoint.X + Bounds.MaxPoint.X) * 0.5,
            (Bounds.MinPoint.Y + Bounds.MaxPoint.Y) * 0.5);
        /// <summary>
        /// Product of the millimetre sizes, so an A3 at 297 × 420 gives 124740 mm² whatever the
        /// drawing units.
        /// </summary>
        public double Area => WidthMm * HeightMm;
    }

    public class FrameDetectOptions
    {
        /// <summary>
        /// Null unless a caller sets it; as a plain delegate field, assigning it replaces any
        /// earlier handler.
        /// </summary>
        public Action<FrameDetectionProgress> ProgressChanged;

        // 哪些来源默认勾选
        public bool UseBlockName = true;
        public bool UseLayerRect = true;
        public bool UseLineBox = true;
        public bool UseStandardSize = true;   // 标准化开关
        /// <summary>
        /// FrameGeometry.MatchStandard returns no match for a short edge below this, so an unscaled
        /// A4 at 210 qualifies but a 148 mm edge does not.
        /// </summary>
        public double MinShortEdgeMm = 150;
        public double RectAngleToleranceDeg = 7;
        public double RectClosureToleranceMm = 3;
        public double LineBoxEndpointToleranceMm = 5;
        public int MaxLineBoxLinesPerSpace = 1800;
        public int MaxLineBoxPairChecks = 300000;
        // 设计院图框常把内外语义混在同一层。几何矩形候选可作为构造证据；
        // 当实体/插入块名包含表格、设备、构件等语义时，即使坐标长得像图框也排除。
        public List<string> NonFrameNamePatterns = new List<string> {
            "*材料表*", "*明细表*", "*目录*", "*legend*", "*table*", "*schedule*", "*设备表*", "*构件表*", "*设计说明*", "*说明*栏*", "*材料*", "*材料单*", "*表格*", "*明细*", "*图例*", "*图签*", "*图名*", "*图号*", "*会签*", "*校审*",
            "*灯*", "*开关*", "*断路器*", "*插座*", "*接地*", "*设备*", "*系统元件*", "T0-BOUNDARY", "T0_BOUNDARY", "T0 BOUNDARY", "$equip$*", "$element$*", "$TelecSys$*", "A$C*", "_ArchTick", "_Oblique",
            "*A-HATH*", "*A_HATH*", "*HATH*", "*HATCH*", "*A-EQPM*", "*A_EQPM*", "*A-ELEV*", "*A_ELEV*", "*ELEV*", "*玻璃分格*", "*铝板分格*", "*型材*", "*玻璃层*", "*玻璃*",
            "*结构边线*", "*窗构件*", "*WINDOW*", "*WIND*", "*A-WALL*", "*WALL*", "*A-HOLE*", "*HOLE*", "*A-SURF*", "*SURF*", "*A-ROOF*", "*ROOF*", "*A-STRS*", "*STRS*", "*DIM*",
            "*TEXT*", "*文字*", "*通用文字*", "*标注*", "*注释*", "*AXIS*", "*轴线*", "*BEAM*", "*梁*", "*COLU*", "*柱*", "*REIN*", "*FOOT*", "*承台*", "*USER*", "XX", "YY",
            "*女儿墙*", "*门窗*", "*洞口*", "*轮廓*", "*车位*", "*停车*", "*PARKING*", "*PARK*"
        };
        public double BlockInteriorRefineMinAreaRatio = 0.68;
        public double BlockInteriorRefineMinEdgeRatio = 0.78;
        public double BlockInteriorRefineCenterTolRatio = 0.08;
        // 通用命名线索：不绑定某一种工程目录。YCT-841-594-400-750 的旧命名意图不会覆盖实际几何。
        public List<string> FrameNameScaleRegexes = new List<string> {
            @"(?i)yct-(?<paperLong>\d+(?:\.\d+)?)-(?<paperShort>\d+(?:\.\d+)?)-(?<frameW>\d+(?:\.\d+)?)-(?<frameH>\d+(?:\.\d+)?)-"
        };
        /// <summary>
        /// Read as FrameGeometry.WildcardMatch patterns, entries without * such as "TK" match only
        /// that exact name, case-insensitively, while "yct*" matches any name starting with yct.
        /// </summary>
        public List<string> BlockNamePatterns = new List<string> {
            "*图框*", "*标准图框*", "*图纸边框*",
            "*外框*", "*内框*", "*边框*", "*TITLE*", "*TITLEBLOCK*", "*BORDER*", "*BOUNDARY*", "*FRAME*", "*SHEET*", "*PLOT*", "yct*", "TK"
        };
        public List<string> FrameLayers = new List<string> {
            "*图框*", "*标准图框*", "*图纸边框*", "*外框*", "*内框*", "*边框*", "*TK*", "*TUKUANG*", "*TU_KUANG*", "*TITLE*", "*TITLEBLOCK*", "*BORDER*", "PUB_TITLE", "*BOUNDARY*", "*FRAME*", "*SHEET*", "*PLOT*"
        };
        // 当前页面被明确勾选的命名图框来源；用于把图名框纠正出索引线补框。
        public List<string> SelectedFrameLayers = new List<string>();
        public List<string> SelectedFrameBlockNames = new List<string>();
        public bool GlobalMetadataSearch = true;

        /// <summary>
        /// FrameGeometry.MatchStandard tries scales in this order; a later scale replaces the best
        /// only on a strictly lower score, so an earlier entry wins a tie.
        /// </summary>
        public double[] Scales = new double[] {
            100, 50, 150, 200, 250, 300, 75, 60, 80, 30, 25, 40, 20, 15, 500, 1000, 10, 5, 4, 2.5, 2, 1
        };
        /// <summary>
        /// Tolerances are max(MinToleranceMm, edge × TolerancePercent): a 297 mm A3 short edge gets
        /// max(5, 8.91) = 8.91 mm, and edges under about 167 mm fall back to the 5 mm floor.
        /// </summary>
        public double TolerancePercent = 0.03;
        public double MinToleranceMm = 5.0;
        // 标准短边上的长边外包：标注/备注仍可能在外包矩形上边界留下次要几何，
        // 但真正被误差稀释的比例一般不应超过 30%。
        public double StandardLongOverrunAsStandardRatio = 0.30;
        public bool AcceptNonStandard = false;
        /// <summary>
        /// FrameGeometry.MatchStandard rejects a size whose long/short ratio is above this before
        /// trying any scale, so 297 × 800 (about 2.69) gets no match.
        /// </summary>
        public double MaxAspectRatio = 2.5;         // 长短边比上限
        // 已知块名是 A0..A4 且存在严重多行/备注/材料表外扩，这里单独放宽外扩，
        // 仍用短边纸格防止把宽表格误当图框。
        public double NamedFrameMaxAspectRatio = 4.20;
        public bool RequireStandardForLayerRect = false;
        /// <summary>
        /// Only a positive value bypasses INSUNITS in FrameGeometry.MmPerUnit; a negative value
        /// acts like 0.
        /// </summary>
        public double MmPerUnitOverride = 0;        // 0 = 自动
        public bool RecurseIntoBlocks = true;
        public int MaxBlockDepth = 3;
        public bool IncludeLayouts = true;          // 布局页面同时识别图框
        /// <summary>
        /// 纯布局稿（图框闭合线段 + 内容均在布局块里）：提取整个布局块里
        /// 的原始矩形闭合线段，再合成一个整张布局页的纸面候选。
        /// </summary>
        public bool UseLayoutSheetFallback = true;
        /// <summary>
        /// 当前模型空间没有任何图框证据时，继续识别布局块。复杂厂站稿常用
        /// Model 放设备布置、各设计专业块，真正的 A0-H 图框放在多个 Layout 中。
        /// </summary>
        public bool FallbackToLayoutsWhenCurrentModelEmpty = true;
        public bool PreferWholeLayoutSheet = true;
        public bool UseScoredDetection = true;
        public double MinConfidence = 70;
        // 短边 ≥MinShortEdgeMm 的“弱标准”图框（如 YCT-841-594-573-143 竖版 A1L）也必须另立
        // 独立规则。若其内侧窄带里还有实体，先保留两者，再由无硬编码的几何后处理清外框弱行。
        public double WeakStandardMinShortMm = 200;
        public double WeakStandardNoFrameEvidenceMinShortMm = 10000;
        /// <summary>
        /// 命名图框块省略了设计余量时，把命中的标准纸张短边锁定，只收缩外长边。
        /// 这样长边拉长的 A3 仍是 A3-equivalent，而不会因为“外包矩形”残留
        /// 造成 4% 以上纸张长宽比畸变。
        /// </summary>
        public bool TrimNamedPaperBlockToSheetSize = true;
        // 同心外包/内框：只要被包含子框面积占外框比例 < 阈值（默认0.6=60%），就丢内框、保外框
        public bool DropInnerContained = true;
        public double ConcentricAreaRatio = 0.6;       // 子框面积/外框面积 必须低于此值才去重
        public double ConcentricCenterTolRatio = 0.10; // 中心距 / 外框长边 容差
        public GroupingBoxPolicy GroupingPolicy = GroupingBoxPolicy.KeepBoth;
        public int GroupingMinChildren = 2;
        public bool DropSingleNestedSmallFrame = true;
        public double NestedSmallMaxAreaRatio = 0.55;
        public double NestedContainTolRatio = 0.01;
        // 表格复制图中，最小 A 型块内含真实图幅外边、材料表外边
        // 以及二者的合并块。只有当另一个嵌套框明显大且有两个以上直接子框
        // （材料表+图框）时，才拒绝该最小框；单一空白边界保留。
        public bool DropNestedFramesInsideBetterOuter = true;
        public double NestedBetterOuterMaxAreaRatio = 0.78;
        // 跨列：面积很大、宽度显著大于典型横排（左右两行共用同一张图时）
        public bool DropOverwideRowSpanningFrame = true;
        public double OverwideMinWidthRatio = 1.28;     // 宽 > 横排典型宽 × 此比值
        public double OverwideHeightTolRatio = 0.12;     // 高与横排典型高相差需小于此比例，才认为是「同一排里的横条」
        public double OverwideVerticalOverlapRatio = 0.75;
        // 几何框最佳短边组合不能自动变成图幅。旧稿/复制稿里真正图幅常常几乎逐像素
        // 位于一个显著更大的闭合框内。
        public double OuterContainerAreaRatio = 1.18;
        public double OuterContainerContainTolRatio = 0.010;   // 嵌套容差比例（每边）
        public bool ExcludeEmpty = false;
        public int MinEntitiesInFrame = 1;
        public FrameSortMode SortMode = FrameSortMode.RowThenColumn;
        public bool RightToLeft = false;
        public bool BottomToTop = false;
        public double RowClusterTolMm = 50;   // UI 显示 mm，传入时会按 mmPerUnit 换算
        // ---- 计划输出范围（识别只应扫描"将要输出"对应的空间）----
        // DetectScope: 模型空间 / 当前布局 / 选中布局 / 全部空间
        public FrameDetectScope DetectScope = FrameDetectScope.CurrentSpace;
        public bool CurrentSpaceIsLayout = false;  // 调用方指示当前是否是布局
        public string CurrentLayoutName = "";
        // 矩形选区（按模型坐标 minX,maxY 传入；HasSelectedArea 时以此为边界简单重叠过滤）
        public bool HasSelectedArea = false;
        public ObjectId SelectedAreaLayoutId = ObjectId.Null;
        /// <summary>
        /// Extents3d is a struct with no null state, so HasSelectedArea is what tells whether these
        /// bounds hold a selection.
        /// </summary>
        public Extents3d SelectedAreaBounds;
        public List<SelectedPrintArea> SelectedAreas = new List<SelectedPrintArea>();
    }

    /// <summary>
    /// A plain snapshot; nothing here keeps Percent, Processed and Total consistent with each
    /// other.
    /// </summary>
    public sealed class FrameDetectionProgress
    {
        public int Percent;
        public string Stage;
        public long Processed;
        public long Total;
    }

    /// <summary>
    /// Defaults to model space with a null layout id; Bounds stays a default Extents3d until set.
    /// </summary>
    public sealed class SelectedPrintArea
    {
        public ObjectId LayoutId = ObjectId.Null;
        public string SpaceName = "Model";
        public Extents3d Bounds;
    }
}
