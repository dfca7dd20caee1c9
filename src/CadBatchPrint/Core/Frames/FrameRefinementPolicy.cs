/*
 * Each method is a pure yes/no rule that reads one fact struct filled in by the caller and applies
 * fixed thresholds. No method keeps state or calls another, so they can run in any order. Most
 * rules return false as soon as one required flag fails. The numeric cut-offs, such as the 0.45
 * area ratio, are written into the code.
 */
namespace CadBatchPrint.Core.Frames
{
    internal static class FrameRefinementPolicy
    {
        /// <summary>
        /// The area test needs both areas to be positive and the inner one to be below 45% of the
        /// outer. With an outer area of 1000, an inner area of 449 passes this test and an inner
        /// area of 450 is kept. A candidate that passes is dropped only if it has no independent
        /// metadata and is not marked as an independent sheet.
        /// </summary>
        internal static bool ShouldDropNestedAccessory(NestedAccessoryFacts facts)
        {
            if (!facts.IsSemanticAccessory || facts.IsWholeLayout || !facts.SameSpace || !facts.IsContained)
                return false;
            if (!facts.TrustedOuter)
                return false;
            if (facts.InnerArea <= 0 || facts.OuterArea <= 0 || facts.InnerArea >= facts.OuterArea * 0.45)
                return false;
            return !facts.HasIndependentMetadata && !facts.IsExplicitIndependentSheet;
        }

        /// <summary>
        /// A paper match is required, and a candidate inside an existing frame is rejected. After
        /// that, any one of the three supporting flags is enough.
        /// </summary>
        internal static bool ShouldAcceptPartialRecovery(PartialRecoveryFacts facts)
        {
            if (!facts.HasStandardOrExplicitPaper || facts.IsInsideExistingFrame)
                return false;
            return facts.IsWholeDrawingScale || facts.HasExplicitPaperToken || facts.HasSameSizePeer;
        }

        /// <summary>
        /// Strong sheet evidence alone returns true, even when both areas are zero. Otherwise
        /// geometry evidence and a positive candidate area are required. A root area of zero or
        /// less counts as covered. With a root area of 200, a candidate area of 90 passes, because
        /// 90 is at least 200 × 0.45.
        /// </summary>
        internal static bool IsTopBlockCoveredByCandidate(RootCoverageFacts facts)
        {
            if (facts.HasStrongSheetEvidence)
                return true;
            if (!facts.HasSheetGeometryEvidence || facts.CandidateArea <= 0)
                return false;
            return facts.RootArea <= 0 || facts.CandidateArea >= facts.RootArea * 0.45;
        }

        /// <summary>
        /// Each counter must be strictly below its own cap. A cap of 10 allows counts 0 to 9, and a
        /// cap of 0 blocks collection.
        /// </summary>
        internal static bool CanCollectNestedItem(NestedScanBudgetFacts facts)
        {
            return facts.TotalNested < facts.MaxTotalNested
                && facts.SpaceNested < facts.MaxSpaceNested
                && facts.RootNested < facts.MaxRootNested;
        }

        internal static bool ShouldExpandBlock(BlockRecursionFacts facts)
        {
            // External references expand whether or not extents are known.
            if (facts.IsExternalReference)
                return true;
            // The limit is inclusive: a short edge equal to the minimum passes.
            return facts.HasWorldExtents && facts.WorldShortEdge >= facts.MinimumShortEdge;
        }

        internal static bool ShouldAcceptNestedFallbackOutline(NestedFallbackOutlineFacts facts)
        {
            // Non-nested outlines are accepted with no further checks.
            if (!facts.IsNested)
                return true;
            if (!facts.MatchesPaper && !facts.IsWholeDrawingScale)
                return false;
            // Either a strong frame layer with a title under the same root, or a drawing number
            // with a title or project, is enough.
            if (facts.StrongFrameLayer && facts.HasAnySameRootTitle)
                return true;
            return facts.HasDrawingNumber && facts.HasDrawingTitleOrProject;
        }

        /// <summary>
        /// Every condition must hold. Requiring a ratio above 0 rejects a zero or negative aspect
        /// ratio, and the upper bound is inclusive.
        /// </summary>
        internal static bool ShouldAcceptExtendedTitleOuter(ExtendedTitleOuterFacts facts)
        {
            return facts.IsTitleLikeLayer
                && facts.HasConcentricInset
                && facts.HasExtendedPaperMatch
                && facts.UsesExactExtensionStep
                && facts.ShortEdge >= facts.MinimumShortEdge
                && facts.AspectRatio > 0
                && facts.AspectRatio <= facts.MaximumAspectRatio;
        }

        /// <summary>
        /// The inner area must be 78% to 98.5% of the outer area, so an inner of 900 inside an
        /// outer of 1000 (ratio 0.9) passes. Centers may differ by at most 2%, and opposite insets
        /// may differ by at most 25%.
        /// </summary>
        internal static bool ShouldAcceptConcentricDoubleLineOuter(ConcentricDoubleLineOuterFacts facts)
        {
            return facts.SameSpace
                && facts.BothClosedRectangles
                && facts.OuterContainsInner
                && facts.OuterShortEdgeMm >= 180
                && facts.InnerOuterAreaRatio >= 0.78
                && facts.InnerOuterAreaRatio <= 0.985
                && facts.CenterOffsetRatio <= 0.02
                && facts.OppositeInsetImbalanceRatio <= 0.25
                && facts.ContentCoverageRatio >= 0.60;
        }

        internal struct NestedAccessoryFacts
        {
            public bool IsSemanticAccessory;
            public bool IsWholeLayout;
            public bool SameSpace;
            public bool IsContained;
            public bool TrustedOuter;
            public double InnerArea;
            public double OuterArea;
            public bool HasIndependentMetadata;
            public bool IsExplicitIndependentSheet;
        }

        internal struct PartialRecoveryFacts
        {
            public bool HasStandardOrExplicitPaper;
            public bool IsInsideExistingFrame;
            public bool IsWholeDrawingScale;
            public bool HasExplicitPaperToken;
            public bool HasSameSizePeer;
        }

        internal struct RootCoverageFacts
        {
            public bool HasStrongSheetEvidence;
            public bool HasSheetGeometryEvidence;
            public double RootArea;
            public double CandidateArea;
        }

        internal struct NestedScanBudgetFacts
        {
            public int TotalNested;
            public int SpaceNested;
            public int RootNested;
            public int MaxTotalNested;
            public int MaxSpaceNested;
            public int MaxRootNested;
        }

        internal struct BlockRecursionFacts
        {
            public bool IsExternalReference;
            public bool HasWorldExtents;
            public double WorldShortEdge;
            public double MinimumShortEdge;
        }

        internal struct NestedFallbackOutlineFacts
        {
            public bool IsNested;
            public bool HasAnySameRootTitle;
            public bool HasDrawingNumber;
            public bool HasDrawingTitleOrProject;
            public bool StrongFrameLayer;
            public bool MatchesPaper;
            public bool IsWholeDrawingScale;
        }

        internal struct ExtendedTitleOuterFacts
        {
            public bool IsTitleLikeLayer;
            public bool HasConcentricInset;
            public bool HasExtendedPaperMatch;
            public bool UsesExactExtensionStep;
            public double ShortEdge;
            public double MinimumShortEdge;
            public double AspectRatio;
            public double MaximumAspectRatio;
        }

        internal struct ConcentricDoubleLineOuterFacts
        {
            public bool SameSpace;
            public bool BothClosedRectangles;
            public bool OuterContainsInner;
            /// <summary>
            /// Inner area divided by outer area. It is compared against the range 0.78 to 0.985
            /// above.
            /// </summary>
            public double InnerOuterAreaRatio;
            public double CenterOffsetRatio;
            public double OppositeInsetImbalanceRatio;
            /// <summary>
            /// Compared against a fixed 180, so the value must be in millimetres.
            /// </summary>
            public double OuterShortEdgeMm;
            public double ContentCoverageRatio;
        }
    }
}
