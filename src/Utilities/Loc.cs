/*
 * Turns text keys into English texts and formats them when arguments are given. Loc.T looks a key
 * up in a fixed dictionary and falls back to the key itself. The string extension Loc in
 * LocExtensions calls T and then string.Format. SR supplies constants whose values equal their own
 * names, so the dictionary, built with nameof(SR.…), and callers that use SR agree on the key
 * text.
 */
namespace LandArchGrade.Utilities
{
    /// <summary>
    /// The plug-in's English texts by key. A key's text is a composite format where the caller passes arguments.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Built with indexer initialisers, so a key listed twice silently keeps its last text,
        /// unlike Add, which would throw. Lookups use the default ordinal, case-sensitive comparer,
        /// so "Opt.close" does not find "opt.close".
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["lic.addLineFail"] = "LandArchGrade is not licensed. Open the LandArchGrade panel to activate it.",
            ["opt.close"] = "Close",
            ["opt.off"] = "Off",
            ["opt.on"] = "On",

            ["cmd.addBreakline.prompt.point1"] = "Pick first break line point",
            ["cmd.addBreakline.prompt.point2"] = "Pick next break line point or type segment length",
            ["cmd.addBreakline.insufficient"] = "A break line needs two or more points.",
            ["cmd.addHole.prompt.point1"] = "Pick first hole point",
            ["cmd.addHole.prompt.point2"] = "Pick next hole point or type segment length",
            ["cmd.addHole.insufficient"] = "A hole needs three or more points.",
            ["cmd.addPad.prompt.point1"] = "Pick first pad point",
            ["cmd.addPad.prompt.point2"] = "Pick next pad point or type segment length",
            ["cmd.addPad.insufficient"] = "A pad needs three or more points.",
            ["cmd.addPath"] = "LagAddPath",
            ["cmd.addPath.prompt.point1"] = "Pick first path point",
            ["cmd.addPath.prompt.point2"] = "Pick next path point or type segment length",
            ["cmd.addPath.insufficient"] = "A path needs two or more points.",

            ["cmd.promote"] = "LagPromoteCurves",
            ["cmd.promote.prompt.selectCurve"] = "Select closed curves to promote to material regions",
            ["cmd.promote.skipAlreadyPromoted"] = "Skipped a curve that is already a terrain object.",
            ["cmd.promote.skipOpenCurve"] = "Skipped an open curve: a region needs a closed curve.",
            ["cmd.promote.skipCurveTooShort"] = "Skipped a curve with fewer than three vertices.",
            ["cmd.promote.done"] = "Promoted {0} curve(s) to regions, skipped {1}.",
            ["undo.promote"] = "Promote curves to regions",

            [nameof(SR.CurveMustBePolylineForInsert)] = "The curve must be a polyline to insert a node.",
            [nameof(SR.PickPointToInsertNode)] = "Pick a point on the curve to insert a node (Enter to finish)",
            [nameof(SR.InsertNodeOnLine)] = "Pick a point between two nodes, not on an existing node.",
            [nameof(SR.InsertedNodeSummary)] = "Node inserted; the curve now has {0} points.",
            ["LagInsertGradeNode"] = "Select a terrain curve to insert a node into",

            [nameof(SR.PickStartPoint)] = "Pick grade start point",
            [nameof(SR.PickEndPoint)] = "Pick grade end point",
            [nameof(SR.GradeCalcPointReferenceStatic)] = "Same point",
            [nameof(SR.GradeCalcVerticalInfinite)] = "Vertical",
            [nameof(SR.GradeSignUp)] = "Up",
            [nameof(SR.GradeSignDown)] = "Down",
            [nameof(SR.GradeRatioEqual)] = "Level",
            [nameof(SR.GradeRatio1Vto2H)] = "1V:<0.5H",
            [nameof(SR.GradeRatio1Vto1p5H)] = "1V:<1H",
            [nameof(SR.GradeRatio1Vto)] = "1V:{0}H",
            [nameof(SR.GradeStatusPlanDistance)] = "Plan {0}",
            [nameof(SR.GradeStatusVerticalDistance)] = "Rise {0}",
            [nameof(SR.GradeExportPointReferenceStatic)] = "Grade: start and end are the same point (plan distance 0{0}, rise 0{0}).",
            [nameof(SR.GradeExportVerticalInfinite)] = "Grade: vertical (plan distance 0{0}, rise {1:0.00}{0}).",
            [nameof(SR.GradeExportSummary)] = "Grade: {0} {1:0.0}%, ratio {2}, plan distance {3:0.00}{4}, rise {5:0.00}{6}.",
        };

        /// <summary>
        /// A null key, or one that is not in the table, comes back unchanged: T("cmd.unknown")
        /// gives "cmd.unknown". A missing text therefore shows up as its key instead of failing.
        /// </summary>
        public static string T(string key) => key != null && Texts.TryGetValue(key, out var text) ? text : key;
    }
}

namespace LandArchGrade
{
    /// <summary>Text keys of the grade and node commands (see <see cref="Utilities.Loc"/>).</summary>
    public static class SR
    {
        /// <summary>
        /// Each value is its own name, so SR.PickStartPoint is the string "PickStartPoint".
        /// Renaming a constant changes the key both in the dictionary and at every caller that uses
        /// SR, while keys written as literals elsewhere keep the old text.
        /// </summary>
        public const string CurveMustBePolylineForInsert = nameof(CurveMustBePolylineForInsert);
        public const string PickPointToInsertNode = nameof(PickPointToInsertNode);
        public const string InsertNodeOnLine = nameof(InsertNodeOnLine);
        public const string InsertedNodeSummary = nameof(InsertedNodeSummary);
        public const string PickStartPoint = nameof(PickStartPoint);
        public const string PickEndPoint = nameof(PickEndPoint);
        public const string GradeCalcPointReferenceStatic = nameof(GradeCalcPointReferenceStatic);
        public const string GradeCalcVerticalInfinite = nameof(GradeCalcVerticalInfinite);
        public const string GradeSignUp = nameof(GradeSignUp);
        public const string GradeSignDown = nameof(GradeSignDown);
        public const string GradeRatioEqual = nameof(GradeRatioEqual);
        public const string GradeRatio1Vto2H = nameof(GradeRatio1Vto2H);
        public const string GradeRatio1Vto1p5H = nameof(GradeRatio1Vto1p5H);
        public const string GradeRatio1Vto = nameof(GradeRatio1Vto);
        public const string GradeStatusPlanDistance = nameof(GradeStatusPlanDistance);
        public const string GradeStatusVerticalDistance = nameof(GradeStatusVerticalDistance);
        public const string GradeExportPointReferenceStatic = nameof(GradeExportPointReferenceStatic);
        public const string GradeExportVerticalInfinite = nameof(GradeExportVerticalInfinite);
        public const string GradeExportSummary = nameof(GradeExportSummary);
    }

    /// <summary>
    /// Being in namespace LandArchGrade, the extension applies to any string once that namespace is
    /// imported, so "key".Loc() and Loc.T("key") give the same text when no arguments are passed.
    /// </summary>
    public static class LocExtensions
    {
        /// <summary>The text of <paramref name="key"/>, formatted with <paramref name="args"/> when there are any.</summary>
        public static string Loc(this string key, params object[] args)
        {
            // Fully qualified because, inside this class, the name Loc means this extension
            // method, not the Utilities.Loc class.
            string text = global::LandArchGrade.Utilities.Loc.T(key);
            // Formatting happens only when arguments are passed, so literal braces in a text used
            // without arguments stay as they are. With arguments, a placeholder index beyond them
            // throws FormatException, and passing an explicit null array fails at args.Length.
            // Example: "cmd.promote.done".Loc(3, 1) gives "Promoted 3 curve(s) to regions, skipped
            // 1.", and a missing key given arguments is formatted as the key itself.
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
