/*
 * Each GetStringNNNN accessor returns StringCache[NNNN] when that entry is non-null, and otherwise
 * returns the result of DecodeAndCache called with the same index, a start offset and a length.
 * The spans sit end to end: each start equals the previous start plus the previous length. For
 * example, 76001 + 53 gives 76054 for 2922, and the last span ends at 80513 + 9 = 80522. The rest
 * of the code declares enums and small value types for batch printing, sheet analysis and plot
 * geometry. Enum members without explicit values count up from 0 in declaration order, and several
 * enums give one value more than one name.
 */
using System.Collections.Generic;

namespace Resources
{
    internal partial class LazyStrings
    {
        /// <summary>
        /// The ?? operator calls DecodeAndCache only when StringCache[2921] is null, so a non-null
        /// cached entry is returned without reading the offsets. The index 2921 appears twice, as
        /// the cache slot read on the left and as the first argument, and every accessor keeps
        /// these two numbers equal. Changing one without the other would make the slot checked and
        /// the index passed disagree.
        /// </summary>
        public static string GetString2921() => StringCache[2921] ?? DecodeAndCache(2921, 76001, 53);
        /// <summary>
        /// The start 76054 is 76001 + 53, the end of the span above. A new or resized entry has to
        /// shift every later start by the change in length to keep the spans contiguous.
        /// </summary>
        public static string GetString2922() => StringCache[2922] ?? DecodeAndCache(2922, 76054, 125);
        public static string GetString2923() => StringCache[2923] ?? DecodeAndCache(2923, 76179, 24);
        public static string GetString2924() => StringCache[2924] ?? DecodeAndCache(2924, 76203, 28);
        public static string GetString2925() => StringCache[2925] ?? DecodeAndCache(2925, 76231, 60);
        public static string GetString2926() => StringCache[2926] ?? DecodeAndCache(2926, 76291, 21);
        public static string GetString2927() => StringCache[2927] ?? DecodeAndCache(2927, 76312, 33);
        public static string GetString2928() => StringCache[2928] ?? DecodeAndCache(2928, 76345, 29);
        public static string GetString2929() => StringCache[2929] ?? DecodeAndCache(2929, 76374, 18);
        public static string GetString2930() => StringCache[2930] ?? DecodeAndCache(2930, 76392, 11);
        public static string GetString2931() => StringCache[2931] ?? DecodeAndCache(2931, 76403, 14);
        public static string GetString2932() => StringCache[2932] ?? DecodeAndCache(2932, 76417, 17);
        public static string GetString2933() => StringCache[2933] ?? DecodeAndCache(2933, 76434, 26);
        public static string GetString2934() => StringCache[2934] ?? DecodeAndCache(2934, 76460, 12);
        /// <summary>
        /// A length of 108 moves the next start from 76472 to 76580, which is exactly what the 2936
        /// accessor uses.
        /// </summary>
        public static string GetString2935() => StringCache[2935] ?? DecodeAndCache(2935, 76472, 108);
        public static string GetString2936() => StringCache[2936] ?? DecodeAndCache(2936, 76580, 135);
        public static string GetString2937() => StringCache[2937] ?? DecodeAndCache(2937, 76715, 21);
        public static string GetString2938() => StringCache[2938] ?? DecodeAndCache(2938, 76736, 42);
        public static string GetString2939() => StringCache[2939] ?? DecodeAndCache(2939, 76778, 22);
        /// <summary>
        /// The start 76800 is 76778 + 22, following on from the 2939 span.
        /// </summary>
        public static string GetString2940() => StringCache[2940] ?? DecodeAndCache(2940, 76800, 13);
        public static string GetString2941() => StringCache[2941] ?? DecodeAndCache(2941, 76813, 13);
        public static string GetString2942() => StringCache[2942] ?? DecodeAndCache(2942, 76826, 19);
        public static string GetString2943() => StringCache[2943] ?? DecodeAndCache(2943, 76845, 18);
        public static string GetString2944() => StringCache[2944] ?? DecodeAndCache(2944, 76863, 13);
        public static string GetString2945() => StringCache[2945] ?? DecodeAndCache(2945, 76876, 31);
        public static string GetString2946() => StringCache[2946] ?? DecodeAndCache(2946, 76907, 15);
        public static string GetString2947() => StringCache[2947] ?? DecodeAndCache(2947, 76922, 7);
        public static string GetString2948() => StringCache[2948] ?? DecodeAndCache(2948, 76929, 20);
        public static string GetString2949() => StringCache[2949] ?? DecodeAndCache(2949, 76949, 16);
        public static string GetString2950() => StringCache[2950] ?? DecodeAndCache(2950, 76965, 14);
        public static string GetString2951() => StringCache[2951] ?? DecodeAndCache(2951, 76979, 80);
        public static string GetString2952() => StringCache[2952] ?? DecodeAndCache(2952, 77059, 25);
        public static string GetString2953() => StringCache[2953] ?? DecodeAndCache(2953, 77084, 17);
        public static string GetString2954() => StringCache[2954] ?? DecodeAndCache(2954, 77101, 44);
        public static string GetString2955() => StringCache[2955] ?? DecodeAndCache(2955, 77145, 42);
        public static string GetString2956() => StringCache[2956] ?? DecodeAndCache(2956, 77187, 18);
        public static string GetString2957() => StringCache[2957] ?? DecodeAndCache(2957, 77205, 19);
        public static string GetString2958() => StringCache[2958] ?? DecodeAndCache(2958, 77224, 21);
        public static string GetString2959() => StringCache[2959] ?? DecodeAndCache(2959, 77245, 9);
        public static string GetString2960() => StringCache[2960] ?? DecodeAndCache(2960, 77254, 7);
        public static string GetString2961() => StringCache[2961] ?? DecodeAndCache(2961, 77261, 12);
        public static string GetString2962() => StringCache[2962] ?? DecodeAndCache(2962, 77273, 37);
        public static string GetString2963() => StringCache[2963] ?? DecodeAndCache(2963, 77310, 33);
        public static string GetString2964() => StringCache[2964] ?? DecodeAndCache(2964, 77343, 20);
        public static string GetString2965() => StringCache[2965] ?? DecodeAndCache(2965, 77363, 54);
        public static string GetString2966() => StringCache[2966] ?? DecodeAndCache(2966, 77417, 30);
        public static string GetString2967() => StringCache[2967] ?? DecodeAndCache(2967, 77447, 28);
        public static string GetString2968() => StringCache[2968] ?? DecodeAndCache(2968, 77475, 12);
        public static string GetString2969() => StringCache[2969] ?? DecodeAndCache(2969, 77487, 12);
        public static string GetString2970() => StringCache[2970] ?? DecodeAndCache(2970, 77499, 22);
        public static string GetString2971() => StringCache[2971] ?? DecodeAndCache(2971, 77521, 15);
        public static string GetString2972() => StringCache[2972] ?? DecodeAndCache(2972, 77536, 32);
        public static string GetString2973() => StringCache[2973] ?? DecodeAndCache(2973, 77568, 27);
        public static string GetString2974() => StringCache[2974] ?? DecodeAndCache(2974, 77595, 54);
        public static string GetString2975() => StringCache[2975] ?? DecodeAndCache(2975, 77649, 41);
        public static string GetString2976() => StringCache[2976] ?? DecodeAndCache(2976, 77690, 70);
        public static string GetString2977() => StringCache[2977] ?? DecodeAndCache(2977, 77760, 50);
        public static string GetString2978() => StringCache[2978] ?? DecodeAndCache(2978, 77810, 30);
        public static string GetString2979() => StringCache[2979] ?? DecodeAndCache(2979, 77840, 52);
        public static string GetString2980() => StringCache[2980] ?? DecodeAndCache(2980, 77892, 36);
        public static string GetString2981() => StringCache[2981] ?? DecodeAndCache(2981, 77928, 36);
        public static string GetString2982() => StringCache[2982] ?? DecodeAndCache(2982, 77964, 52);
        public static string GetString2983() => StringCache[2983] ?? DecodeAndCache(2983, 78016, 38);
        public static string GetString2984() => StringCache[2984] ?? DecodeAndCache(2984, 78054, 11);
        public static string GetString2985() => StringCache[2985] ?? DecodeAndCache(2985, 78065, 46);
        public static string GetString2986() => StringCache[2986] ?? DecodeAndCache(2986, 78111, 24);
        public static string GetString2987() => StringCache[2987] ?? DecodeAndCache(2987, 78135, 27);
        public static string GetString2988() => StringCache[2988] ?? DecodeAndCache(2988, 78162, 7);
        public static string GetString2989() => StringCache[2989] ?? DecodeAndCache(2989, 78169, 7);
        public static string GetString2990() => StringCache[2990] ?? DecodeAndCache(2990, 78176, 7);
        public static string GetString2991() => StringCache[2991] ?? DecodeAndCache(2991, 78183, 16);
        public static string GetString2992() => StringCache[2992] ?? DecodeAndCache(2992, 78199, 8);
        public static string GetString2993() => StringCache[2993] ?? DecodeAndCache(2993, 78207, 7);
        public static string GetString2994() => StringCache[2994] ?? DecodeAndCache(2994, 78214, 5);
        public static string GetString2995() => StringCache[2995] ?? DecodeAndCache(2995, 78219, 7);
        public static string GetString2996() => StringCache[2996] ?? DecodeAndCache(2996, 78226, 13);
        public static string GetString2997() => StringCache[2997] ?? DecodeAndCache(2997, 78239, 6);
        public static string GetString2998() => StringCache[2998] ?? DecodeAndCache(2998, 78245, 5);
        public static string GetString2999() => StringCache[2999] ?? DecodeAndCache(2999, 78250, 14);
        /// <summary>
        /// The start 78264 is 78250 + 14, the end of the 2999 span.
        /// </summary>
        public static string GetString3000() => StringCache[3000] ?? DecodeAndCache(3000, 78264, 6);
        public static string GetString3001() => StringCache[3001] ?? DecodeAndCache(3001, 78270, 8);
        public static string GetString3002() => StringCache[3002] ?? DecodeAndCache(3002, 78278, 13);
        public static string GetString3003() => StringCache[3003] ?? DecodeAndCache(3003, 78291, 11);
        public static string GetString3004() => StringCache[3004] ?? DecodeAndCache(3004, 78302, 15);
        public static string GetString3005() => StringCache[3005] ?? DecodeAndCache(3005, 78317, 17);
        public static string GetString3006() => StringCache[3006] ?? DecodeAndCache(3006, 78334, 27);
        public static string GetString3007() => StringCache[3007] ?? DecodeAndCache(3007, 78361, 13);
        public static string GetString3008() => StringCache[3008] ?? DecodeAndCache(3008, 78374, 7);
        public static string GetString3009() => StringCache[3009] ?? DecodeAndCache(3009, 78381, 21);
        public static string GetString3010() => StringCache[3010] ?? DecodeAndCache(3010, 78402, 18);
        public static string GetString3011() => StringCache[3011] ?? DecodeAndCache(3011, 78420, 6);
        /// <summary>
        /// This is one of the shortest spans: 2 units from 78426, so the next entry starts at
        /// 78428.
        /// </summary>
        public static string GetString3012() => StringCache[3012] ?? DecodeAndCache(3012, 78426, 2);
        public static string GetString3013() => StringCache[3013] ?? DecodeAndCache(3013, 78428, 7);
        public static string GetString3014() => StringCache[3014] ?? DecodeAndCache(3014, 78435, 15);
        public static string GetString3015() => StringCache[3015] ?? DecodeAndCache(3015, 78450, 62);
        public static string GetString3016() => StringCache[3016] ?? DecodeAndCache(3016, 78512, 67);
        public static string GetString3017() => StringCache[3017] ?? DecodeAndCache(3017, 78579, 21);
        public static string GetString3018() => StringCache[3018] ?? DecodeAndCache(3018, 78600, 24);
        public static string GetString3019() => StringCache[3019] ?? DecodeAndCache(3019, 78624, 36);
        /// <summary>
        /// The span runs from 78660 for 101 units and ends at 78761, which is where 3021 begins.
        /// </summary>
        public static string GetString3020() => StringCache[3020] ?? DecodeAndCache(3020, 78660, 101);
        public static string GetString3021() => StringCache[3021] ?? DecodeAndCache(3021, 78761, 3);
        public static string GetString3022() => StringCache[3022] ?? DecodeAndCache(3022, 78764, 9);
        public static string GetString3023() => StringCache[3023] ?? DecodeAndCache(3023, 78773, 7);
        public static string GetString3024() => StringCache[3024] ?? DecodeAndCache(3024, 78780, 16);
        public static string GetString3025() => StringCache[3025] ?? DecodeAndCache(3025, 78796, 18);
        public static string GetString3026() => StringCache[3026] ?? DecodeAndCache(3026, 78814, 13);
        public static string GetString3027() => StringCache[3027] ?? DecodeAndCache(3027, 78827, 15);
        public static string GetString3028() => StringCache[3028] ?? DecodeAndCache(3028, 78842, 80);
        /// <summary>
        /// 78922 + 3 = 78925, the start used by 3030.
        /// </summary>
        public static string GetString3029() => StringCache[3029] ?? DecodeAndCache(3029, 78922, 3);
        public static string GetString3030() => StringCache[3030] ?? DecodeAndCache(3030, 78925, 26);
        public static string GetString3031() => StringCache[3031] ?? DecodeAndCache(3031, 78951, 55);
        public static string GetString3032() => StringCache[3032] ?? DecodeAndCache(3032, 79006, 68);
        public static string GetString3033() => StringCache[3033] ?? DecodeAndCache(3033, 79074, 33);
        public static string GetString3034() => StringCache[3034] ?? DecodeAndCache(3034, 79107, 43);
        public static string GetString3035() => StringCache[3035] ?? DecodeAndCache(3035, 79150, 36);
        public static string GetString3036() => StringCache[3036] ?? DecodeAndCache(3036, 79186, 21);
        public static string GetString3037() => StringCache[3037] ?? DecodeAndCache(3037, 79207, 29);
        public static string GetString3038() => StringCache[3038] ?? DecodeAndCache(3038, 79236, 38);
        public static string GetString3039() => StringCache[3039] ?? DecodeAndCache(3039, 79274, 6);
        public static string GetString3040() => StringCache[3040] ?? DecodeAndCache(3040, 79280, 31);
        public static string GetString3041() => StringCache[3041] ?? DecodeAndCache(3041, 79311, 25);
        public static string GetString3042() => StringCache[3042] ?? DecodeAndCache(3042, 79336, 35);
        public static string GetString3043() => StringCache[3043] ?? DecodeAndCache(3043, 79371, 19);
        public static string GetString3044() => StringCache[3044] ?? DecodeAndCache(3044, 79390, 35);
        public static string GetString3045() => StringCache[3045] ?? DecodeAndCache(3045, 79425, 30);
        public static string GetString3046() => StringCache[3046] ?? DecodeAndCache(3046, 79455, 65);
        public static string GetString3047() => StringCache[3047] ?? DecodeAndCache(3047, 79520, 15);
        public static string GetString3048() => StringCache[3048] ?? DecodeAndCache(3048, 79535, 8);
        public static string GetString3049() => StringCache[3049] ?? DecodeAndCache(3049, 79543, 18);
        public static string GetString3050() => StringCache[3050] ?? DecodeAndCache(3050, 79561, 20);
        public static string GetString3051() => StringCache[3051] ?? DecodeAndCache(3051, 79581, 27);
        public static string GetString3052() => StringCache[3052] ?? DecodeAndCache(3052, 79608, 58);
        public static string GetString3053() => StringCache[3053] ?? DecodeAndCache(3053, 79666, 64);
        public static string GetString3054() => StringCache[3054] ?? DecodeAndCache(3054, 79730, 9);
        public static string GetString3055() => StringCache[3055] ?? DecodeAndCache(3055, 79739, 44);
        public static string GetString3056() => StringCache[3056] ?? DecodeAndCache(3056, 79783, 19);
        public static string GetString3057() => StringCache[3057] ?? DecodeAndCache(3057, 79802, 17);
        public static string GetString3058() => StringCache[3058] ?? DecodeAndCache(3058, 79819, 18);
        public static string GetString3059() => StringCache[3059] ?? DecodeAndCache(3059, 79837, 30);
        public static string GetString3060() => StringCache[3060] ?? DecodeAndCache(3060, 79867, 7);
        public static string GetString3061() => StringCache[3061] ?? DecodeAndCache(3061, 79874, 8);
        public static string GetString3062() => StringCache[3062] ?? DecodeAndCache(3062, 79882, 6);
        public static string GetString3063() => StringCache[3063] ?? DecodeAndCache(3063, 79888, 6);
        public static string GetString3064() => StringCache[3064] ?? DecodeAndCache(3064, 79894, 6);
        public static string GetString3065() => StringCache[3065] ?? DecodeAndCache(3065, 79900, 3);
        public static string GetString3066() => StringCache[3066] ?? DecodeAndCache(3066, 79903, 11);
        public static string GetString3067() => StringCache[3067] ?? DecodeAndCache(3067, 79914, 11);
        public static string GetString3068() => StringCache[3068] ?? DecodeAndCache(3068, 79925, 11);
        public static string GetString3069() => StringCache[3069] ?? DecodeAndCache(3069, 79936, 11);
        public static string GetString3070() => StringCache[3070] ?? DecodeAndCache(3070, 79947, 11);
        public static string GetString3071() => StringCache[3071] ?? DecodeAndCache(3071, 79958, 12);
        public static string GetString3072() => StringCache[3072] ?? DecodeAndCache(3072, 79970, 18);
        public static string GetString3073() => StringCache[3073] ?? DecodeAndCache(3073, 79988, 29);
        /// <summary>
        /// At 136 units this is the longest span among these accessors. It runs from 80017 to
        /// 80153.
        /// </summary>
        public static string GetString3074() => StringCache[3074] ?? DecodeAndCache(3074, 80017, 136);
        /// <summary>
        /// This is a one-unit span at 80153. The next three accessors each take 3 units, at 80154,
        /// 80157 and 80160.
        /// </summary>
        public static string GetString3075() => StringCache[3075] ?? DecodeAndCache(3075, 80153, 1);
        public static string GetString3076() => StringCache[3076] ?? DecodeAndCache(3076, 80154, 3);
        public static string GetString3077() => StringCache[3077] ?? DecodeAndCache(3077, 80157, 3);
        public static string GetString3078() => StringCache[3078] ?? DecodeAndCache(3078, 80160, 3);
        public static string GetString3079() => StringCache[3079] ?? DecodeAndCache(3079, 80163, 13);
        public static string GetString3080() => StringCache[3080] ?? DecodeAndCache(3080, 80176, 7);
        public static string GetString3081() => StringCache[3081] ?? DecodeAndCache(3081, 80183, 18);
        public static string GetString3082() => StringCache[3082] ?? DecodeAndCache(3082, 80201, 33);
        public static string GetString3083() => StringCache[3083] ?? DecodeAndCache(3083, 80234, 69);
        public static string GetString3084() => StringCache[3084] ?? DecodeAndCache(3084, 80303, 46);
        public static string GetString3085() => StringCache[3085] ?? DecodeAndCache(3085, 80349, 8);
        public static string GetString3086() => StringCache[3086] ?? DecodeAndCache(3086, 80357, 9);
        public static string GetString3087() => StringCache[3087] ?? DecodeAndCache(3087, 80366, 6);
        public static string GetString3088() => StringCache[3088] ?? DecodeAndCache(3088, 80372, 6);
        public static string GetString3089() => StringCache[3089] ?? DecodeAndCache(3089, 80378, 6);
        public static string GetString3090() => StringCache[3090] ?? DecodeAndCache(3090, 80384, 6);
        public static string GetString3091() => StringCache[3091] ?? DecodeAndCache(3091, 80390, 6);
        public static string GetString3092() => StringCache[3092] ?? DecodeAndCache(3092, 80396, 6);
        public static string GetString3093() => StringCache[3093] ?? DecodeAndCache(3093, 80402, 4);
        public static string GetString3094() => StringCache[3094] ?? DecodeAndCache(3094, 80406, 11);
        public static string GetString3095() => StringCache[3095] ?? DecodeAndCache(3095, 80417, 96);
        /// <summary>
        /// This is the last accessor in the range. Its span starts at 80417 + 96 = 80513 and ends
        /// at 80522.
        /// </summary>
        public static string GetString3096() => StringCache[3096] ?? DecodeAndCache(3096, 80513, 9);
    }
}
namespace App.BatchPrint
{
    /// <summary>
    /// No values are assigned explicitly, so Default is 0, ByName is 1 and ByPosition is 2. A
    /// zero-initialised field or default(PageOrder) therefore reads as Default.
    /// </summary>
    public enum PageOrder
    {
        Default,
        ByName,
        ByPosition
    }
    /// <summary>
    /// Default is 0, so an OutputNaming field that was never set behaves as Default rather than
    /// ByLayout or ByTitle.
    /// </summary>
    public enum OutputNaming
    {
        Default,
        ByLayout,
        ByTitle
    }
    /// <summary>
    /// Overwrite is 0, so default(FileConflictMode), or any field left unassigned, means Overwrite
    /// rather than Skip.
    /// </summary>
    public enum FileConflictMode
    {
        Overwrite,
        Skip
    }
    /// <summary>
    /// This enum has no access modifier, so it is internal to its assembly, unlike the public enums
    /// around it. Its members run from Idle = 0 to Failed = 5 in the order listed.
    /// </summary>
    enum TaskStage
    {
        Idle,
        Scanning,
        Reviewing,
        Printing,
        Completed,
        Failed
    }
    /// <summary>
    /// CurrentDrawing is 0 and is therefore the value an unassigned ScanScope holds.
    /// </summary>
    public enum ScanScope
    {
        CurrentDrawing,
        OpenDrawings,
        Folder
    }
    /// <summary>
    /// None is 0, so the zero value means no sort order. The four directions take the values 1 to 4
    /// in the order listed.
    /// </summary>
    public enum SheetSortOrder
    {
        None,
        LeftToRight,
        TopToBottom,
        RightToLeft,
        BottomToTop
    }
    /// <summary>
    /// Color is 0 and is the default. Grayscale is 1 and Monochrome is 2.
    /// </summary>
    public enum ColorMode
    {
        Color,
        Grayscale,
        Monochrome
    }
}

namespace Analysis
{
    /// <summary>
    /// Default, Unknown, Layout2, Model and Any2 take the values 0 to 4. None and Auto are both set
    /// to Default, so all three names share the value 0, and a switch or comparison cannot tell
    /// them apart. ToString on 0 may return any of the three names.
    /// </summary>
    public enum FilterMode
    {
        Default,
        Unknown,
        Layout2,
        Model,
        Any2,
        /// <summary>
        /// Aliasing Default reuses 0 and adds no new value, so Any2 remains the highest value at 4.
        /// </summary>
        None = Default,
        Auto = Default
    }
    /// <summary>
    /// The members count from None = 0 through Sheet = 11. The single-letter members then take 12
    /// to 17. E and e are distinct members with distinct values, because C# names are
    /// case-sensitive.
    /// </summary>
    public enum DrawingInfo
    {
        None,
        Title,
        Number,
        Scale,
        Date,
        Designer,
        Checker,
        Approver,
        Revision,
        Project,
        Stage,
        Sheet,
        A,
        c,
        E,
        e,
        f,
        g
    }
    /// <summary>
    /// Millimeters is 0, so an unset MeasureUnit reads as Millimeters. The values run to KeepAll =
    /// 4.
    /// </summary>
    public enum MeasureUnit
    {
        Millimeters,
        Centimeters,
        Inches,
        KeepClustered,
        KeepAll
    }
    /// <summary>
    /// Only seven distinct values exist here, None = 0 through Block = 6. A, Frame and Standard
    /// equal Block (6), Polyline equals Model (1), and c equals Other (5). Code that switches on
    /// EntityKind can have only one case label per value, so an aliased name falls into the case of
    /// the value it shares.
    /// </summary>
    public enum EntityKind
    {
        None,
        Model,
        Sheet,
        Paper,
        Generated,
        Other,
        Block,
        /// <summary>
        /// These three aliases all resolve to 6, so a value stored as Frame compares equal to Block
        /// and to Standard.
        /// </summary>
        A = Block,
        Frame = Block,
        Standard = Block,
        /// <summary>
        /// Polyline follows Block in the source but takes Model's value, 1, not 7.
        /// </summary>
        Polyline = Model,
        c = Other
    }
    /// <summary>
    /// None through Other take 0 to 4, and the single-letter members take 5 to 8. Lowercase a and
    /// uppercase A are separate members with separate values, as are b and C.
    /// </summary>
    public enum LabelKind
    {
        None,
        Title,
        Number,
        Scale,
        Other,
        A,
        a,
        b,
        C
    }
    /// <summary>
    /// Only two values exist: FitToPaper is 0 and FixedScale is 1. Auto, ByRow and TopToBottom are
    /// other names for 0, while Fixed and LeftToRight are other names for 1. ToString on either
    /// value may print any of its names.
    /// </summary>
    public enum PlotSizingMode
    {
        FitToPaper,
        FixedScale,
        Auto = FitToPaper,
        ByRow = FitToPaper,
        TopToBottom = FitToPaper,
        Fixed = FixedScale,
        LeftToRight = FixedScale
    }
}

namespace CadBatchPrint.Core
{
    /// <summary>
    /// Explicit values keep IssuesFirst at 0 and AllSheets at 1 even if the members are reordered.
    /// This matters to any code that converts these enums to or from int.
    /// </summary>
    public enum TaskReviewMode
    {
        IssuesFirst = 0,
        AllSheets = 1
    }

    /// <summary>
    /// Pdf is 0, so an unset PrintTaskOutputKind means Pdf. Printer is 1 and Dwg is 2, and the
    /// numbers are fixed by the explicit assignments.
    /// </summary>
    public enum PrintTaskOutputKind
    {
        Pdf = 0,
        Printer = 1,
        Dwg = 2
    }

    /// <summary>
    /// Inherit is 0 and is the value a zero-initialised field takes. FixedScale is 1 and FixedPaper
    /// is 2, pinned explicitly as in the enums above.
    /// </summary>
    public enum SheetSizingOverrideMode
    {
        Inherit = 0,
        FixedScale = 1,
        FixedPaper = 2
    }
}

namespace Analysis
{
    /// <summary>
    /// This is a value type, so copying an occurrence copies the Entity reference and the Transform
    /// matrix, not the entity itself. A default instance has a null Entity and null LayoutName,
    /// Depth 0 and IsIdentityTransform false.
    /// </summary>
    struct BlockOccurrence
    {
        public Autodesk.AutoCAD.DatabaseServices.Entity Entity;
        /// <summary>
        /// A default Transform is the all-zero Matrix3d, not Matrix3d.Identity, so it maps every
        /// point to the origin. IsIdentityTransform being false in that state does not mean a real
        /// transform was set.
        /// </summary>
        public Autodesk.AutoCAD.Geometry.Matrix3d Transform;
        /// <summary>
        /// Both ObjectId fields hold the default ObjectId value until assigned. Code that reads
        /// them should check for that before opening the object.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.ObjectId BlockId;
        public Autodesk.AutoCAD.DatabaseServices.ObjectId EntityId;
        public string LayoutName;
        /// <summary>
        /// Depth is a plain int with no range enforced here, and it starts at 0 in a default
        /// instance.
        /// </summary>
        public int Depth;
        public bool IsIdentityTransform;
    }
    /// <summary>
    /// This interface has no modifier, so it is internal. Implementations are told apart by Kind.
    /// </summary>
    interface IDrawingSheetRule
    {
        EntityKind Kind { get; }
        /// <summary>
        /// Apply returns void, so any sheets it produces reach the caller through the results list
        /// passed in. The caller owns that list, and an implementation adds to it rather than
        /// returning a new one. Occurrences are given as IList, so a rule can index into them.
        /// </summary>
        void Apply(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, System.Collections.Generic.IList<BlockOccurrence> occurrences, SizingOptions options, double tolerance, System.Collections.Generic.List<SheetInfo> results);
    }

    /// <summary>
    /// A default SheetSize has a null Name and zero Width, Length and Multiplier. Code reading a size
    /// should not assume these were filled in.
    /// </summary>
    public struct SheetSize
    {
        public string Name;
        /// <summary>
        /// Width, Length and Multiplier are plain doubles that nothing here checks. A default
        /// Multiplier of 0 makes any product with it 0.
        /// </summary>
        public double Width;
        public double Length;
        public double Multiplier;
        /// <summary>
        /// IsValid is stored separately rather than worked out from the other fields, and it
        /// defaults to false. A default SheetSize therefore reports itself as not valid, even
        /// though nothing stops IsValid from being set to true while Width or Length is 0.
        /// </summary>
        public bool IsValid;
    }
}

namespace AcadPlotTools
{
    public enum PlotRotation
    {
        /// <summary>
        /// Auto is 0 and is the default rotation. Portrait is 1 and Landscape is 2.
        /// </summary>
        Auto,
        Portrait,
        Landscape
    }
    /// <summary>
    /// PlotPoint is public and carries Z alongside X and Y. A default point is the origin (0, 0,
    /// 0).
    /// </summary>
    public struct PlotPoint
    {
        public double X;
        public double Y;
        public double Z;
    }
    /// <summary>
    /// PlotBounds is internal, unlike PlotPoint. Its fields are independent, so nothing enforces
    /// MinX &lt;= MaxX or MinY &lt;= MaxY. A default instance is a zero-size box at the origin,
    /// whose width MaxX - MinX and height MaxY - MinY are both 0.
    /// </summary>
    struct PlotBounds
    {
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
    }
}
