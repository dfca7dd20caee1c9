/*
 * Defines the XML-serialised settings of a print scheme and the document that wraps a list of
 * them. Fields are public so PrintSchemeStore can copy, reset and compare them by reflection.
 * XmlSerializer calls a ShouldSerializeX method by name for field X, and each such method here
 * returns false when ReusableOnly is set, which is how stored schemes leave out their non-reusable
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CadBatchPrint.Core
{
    /// <summary>
    /// The initial values here are also the defaults PrepareForStorage resets non-reusable fields
    /// to.
    /// </summary>
    [Serializable]
    public sealed class PrintScheme
    {
        /// <summary>
        /// Stays 1 for a scheme built in memory; PrepareForStorage stamps 2 on every stored copy.
        /// </summary>
        public int SchemaVersion = 1;
        public string Id = string.Empty;
        public string Name = CadBatchPrint.Core.UiText.DefaultSchemeName;
        /// <summary>
        /// 0 until stored; the store raises it to at least 1.
        /// </summary>
        public int Revision = 0;
        public DateTime UpdatedUtc;
        /// <summary>
        /// Never written to or read from XML; only PrepareForStorage and MergeSchemes set it in
        /// memory.
        /// </summary>
        [XmlIgnore] public bool ReusableOnly = false;
        /// <summary>
        /// Only ScopeIndex has a ShouldSerialize method, so SortIndex is written even for stored
        /// schemes.
        /// </summary>
        public int ScopeIndex = 0, SortIndex = 0;
        public bool RightToLeft = false, BottomToTop = false;
        public bool ExcludeEmpty = false;
        public int PaperSizingIndex = 0;
        public string Printer = CadBatchPrint.Core.UiText.PublishPrintDefaultPrinter;
        public string PlotStyle = string.Empty;
        public bool LayoutFallback = true;
        public int OversizeIndex = 0;
        public bool DropInner = true;
        public bool DeepSearch = true;
        public bool BackupAlgorithm = true;
        public bool GlobalMetadataSearch = true;
        /// <summary>
        /// XmlSerializer finds these methods by name, so their position among the fields has no
        /// effect.
        /// </summary>
        public bool ShouldSerializeScopeIndex() { return !ReusableOnly; }
        /// <summary>
        /// CloneScheme gives each copy its own lists, and DiffSchemes compares them as one joined
        /// string.
        /// </summary>
        public List<string> FrameLayers = new List<string>();
        public List<string> FrameBlockNames = new List<string>();
        public decimal MinConfidence = 70;
        public string FixedPaper = CadBatchPrint.Core.UiText.OversizePaperToScheme;
        public string FixedScale = CadBatchPrint.Core.UiText.OversizeScaleToScheme;
        public bool ShouldSerializeUseSourceDirectory() { return !ReusableOnly; }
        public bool UseSourceDirectory = true;
        public bool ShouldSerializeOutputDirectory() { return !ReusableOnly; }
        public string OutputDirectory = string.Empty;
        public bool PreserveDirectoryStructure = false;
        public bool ShouldSerializePreserveDirectoryStructure() { return !ReusableOnly; }
        public bool PlotLineweights = true;
        public bool PlotTransparency = true;
        public bool StandardPaperPadding = true;
        public decimal WhiteMarginMm = 0m;
        public bool ScaleWhiteMargin = false;
        public decimal ExpandLeft = 0m, ExpandRight = 0m, ExpandTop = 0m, ExpandBottom = 0m;
        public bool ExpandPlotWindow = false;
        public bool NoOuterFrame = false;
        public bool PdfBookmarks = true;
        public bool KeepIndividualPdfPages = false;
        public int PdfSplitMode = 0;
        public int PdfPageSizeMode = 0;
        public bool RepairFontsDuringPrint = true;
        public bool ShouldSerializeRepairFontsDuringPrint() { return !ReusableOnly; }
        public string PreferredShxFont = string.Empty;
        public bool ShouldSerializePreferredShxFont() { return !ReusableOnly; }
        public string PreferredBigFont = string.Empty;
        public bool ShouldSerializePreferredBigFont() { return !ReusableOnly; }
        public bool PickFrameLayers = true;
        public bool ShouldSerializePickFrameLayers() { return !ReusableOnly; }
        public bool PickFrameBlocks = true;
        public bool ShouldSerializePickFrameBlocks() { return !ReusableOnly; }
        /// <summary>
        /// These force options are portable, so MergeSchemes copies them and DiffSchemes reports
        /// them.
        /// </summary>
        public bool ForceLayerStates = false;
        public bool ForceOffLayers = false;
        public bool ForceFrozenLayers = false;
        public bool ForceNonPlotLayers = false;
        public bool ForceOrientation = false;
        public bool ForceLandscape = false;
        public bool BatchReviewEachFile = true;
        public bool ShouldSerializeBatchReviewEachFile() { return !ReusableOnly; }
        public bool CloseBatchDocuments = true;
        public bool ShouldSerializeCloseBatchDocuments() { return !ReusableOnly; }
        public bool OpenOutputFolderAfterPrint = false;
        public bool ShouldSerializeOpenOutputFolderAfterPrint() { return !ReusableOnly; }
        public string SinglePdfNameTemplate = CadBatchPrint.Core.UiText.DefaultSinglePdfNameTemplate;
        public string DrawingNumberPrefixOrder = string.Empty;
    }

    /// <summary>
    /// Root of the scheme file; ReadSchemes treats a null Schemes list as empty.
    /// </summary>
    [Serializable]
    public sealed class PrintSchemeDocument
    {
        public List<PrintScheme> Schemes = new List<PrintScheme>();
    }
}
