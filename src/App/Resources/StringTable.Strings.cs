// Texts of the StringTable members that the plug-in calls (GetStringN and the named ones).
namespace App.Resources
{
	internal partial class StringTable
	{
		// Document string section and keys
		public static string GetString1() => "LandArchGrade";
		/// <summary>
		/// These return key names, not display text: a lookup made with a changed value no longer
		/// matches entries written under the old value.
		/// </summary>
		public static string GetString294() => "CurrentVersion";
		public static string GetString295() => "PluginVersion";
		public static string GetString296() => "DataFormatVersion";
		public static string GetString297() => "0.0.0.0";
		public static string GetString298() => "ExistingTerrainMesh";
		public static string GetString300() => "ExistingTerrainMeta";
		public static string GetString312() => "GeoReference";

		// Terrain feature kinds (ClassifyObject; also the panel's kind values and default object names)
		public static string GetString14() => "SpotHeight";
		/// <summary>
		/// Kind values are single words without spaces, unlike the display prefixes such as "Break
		/// line: ", so the two sets are not interchangeable even where the words match.
		/// </summary>
		public static string GetString277() => "BreakLine";
		public static string GetString275() => "Boundary";
		public static string GetString276() => "Hole";
		public static string GetString281() => "Pad";
		public static string GetString278() => "Wall";
		public static string GetString282() => "Stair";
		public static string GetString279() => "Path";
		public static string GetString280() => "Ramp";
		public static string GetString16() => "Region";

		// Object name prefixes and defaults
		public static string GetString324() => "Boundary: ";
		/// <summary>
		/// Prefixes end in a colon and a space so that a name can follow directly: "Break line: " +
		/// "North" gives "Break line: North". GetString328 has the same words with no separator,
		/// for use without a name.
		/// </summary>
		public static string GetString327() => "Break line: ";
		public static string GetString328() => "Break line";
		public static string GetString331() => "Hole: ";
		public static string GetString340() => "Region: ";
		public static string GetString343() => "Pad: ";
		public static string GetString369() => "Path: ";

		// Command names
		public static string GetString119() => "LagAddSpotHeight";
		/// <summary>
		/// Rhino command names cannot contain spaces, so these are single words; the three named
		/// methods keep the same Lag prefix as the numbered ones.
		/// </summary>
		public static string GetString120() => "LagAddBreakLine";
		public static string GetString121() => "LagAddBoundary";
		public static string GetString122() => "LagAddHole";
		public static string GetString123() => "LagAddPad";
		public static string GetString779() => "LagAddRamp";
		public static string GetString784() => "LagAddStair";
		public static string GetString787() => "LagAddWall";
		public static string ProbeHeightCommandName() => "LagProbeHeight";
		public static string PromoteToTerrainCommandName() => "LagPromoteToTerrain";
		public static string UnlockTerrainCommandName() => "LagUnlockTerrain";

		// Command prompts and messages
		public static string GetString748() => "LandArchGrade is not licensed. Open the LandArchGrade panel to activate it.";
		/// <summary>
		/// Same text as GetString748 and as the lic.addLineFail entry in Loc. The copies are
		/// separate literals, so an edit to one leaves the others unchanged.
		/// </summary>
		public static string NotLicensedMessage() => "LandArchGrade is not licensed. Open the LandArchGrade panel to activate it.";
		public static string GetString780() => "Pick ramp start point";
		public static string GetString781() => "Pick ramp end point or type ramp length";
		public static string GetString782() => "Pick spot height point";
		public static string GetString783() => "Pick next spot height point (Enter to finish)";
		public static string GetString785() => "Pick stair start point or type stair length";
		public static string GetString786() => "Pick stair end point or type stair length";
		public static string GetString788() => "Pick first wall point";
		public static string GetString789() => "Pick next wall point or type segment length";
		/// <summary>
		/// Two is the minimum stated here, as in the break line and path texts in Loc, while the
		/// hole and pad texts there ask for three.
		/// </summary>
		public static string GetString790() => "A wall needs two or more points.";
		public static string ProbeHeightPrompt() => "Pick a point to read the terrain height";
		/// <summary>
		/// Ends with a colon and a space so that the unknown kind can be appended: + "Slope" gives
		/// "Unknown terrain kind: Slope".
		/// </summary>
		public static string UnknownTerrainKindMessage() => "Unknown terrain kind: ";
		public static string SelectPointsPrompt() => "Select points to promote to spot heights";
		/// <summary>
		/// Ends in "to " so that a kind name completes it. PromoteUndoRecordName works the same
		/// way: "Promote to " + "Pad" gives "Promote to Pad".
		/// </summary>
		public static string SelectCurvesPrompt() => "Select curves to promote to ";
		public static string SimplificationTolerancePrompt() => "Simplification tolerance";
		public static string PromoteUndoRecordName() => "Promote to ";
		public static string BoundaryExistsMessage() => "A site boundary already exists. Edit it instead of adding one.";
		public static string AlreadyTerrainObjectMessage() => "Skipped an object that is already a terrain object.";
		/// <summary>
		/// Prefix and suffix wrap a kind between them: "Skipped an open curve: " + "Hole" + " needs
		/// a closed curve." reads as one sentence.
		/// </summary>
		public static string OpenCurveSkippedPrefix() => "Skipped an open curve: ";
		public static string OpenCurveSkippedSuffix() => " needs a closed curve.";
		public static string TooFewVerticesMessage() => "Skipped a curve with fewer than two vertices.";
		/// <summary>
		/// A count goes between this prefix and its suffix: with 3, the text reads "A stair uses
		/// only the end points; ignored 3 inner vertices."
		/// </summary>
		public static string StairExtraVerticesPrefix() => "A stair uses only the end points; ignored ";
		public static string StairExtraVerticesSuffix() => " inner vertices.";
		/// <summary>
		/// The four pieces read as one sentence when joined as Prefix, count, Kind, kind name,
		/// Skipped, count, Suffix. For example, "Promoted 4 object(s) to Pad, skipped 1."
		/// </summary>
		public static string PromoteSummaryPrefix() => "Promoted ";
		public static string PromoteSummaryKind() => " object(s) to ";
		public static string PromoteSummarySkipped() => ", skipped ";
		public static string PromoteSummarySuffix() => ".";
		/// <summary>
		/// With 2 between the prefix and the suffix, the text reads "Unlocked 2 terrain object(s)."
		/// </summary>
		public static string UnlockSummaryPrefix() => "Unlocked ";
		public static string UnlockSummarySuffix() => " terrain object(s).";
		public static string NothingToUnlockMessage() => "No locked terrain objects to unlock.";

		// Console messages
		public static string GetString18() => "Deferred action";
		/// <summary>
		/// The bare tag. The other console texts below repeat it inside their own literals, so
		/// changing the tag means editing each of them as well.
		/// </summary>
		public static string GetString22() => "[LandArchGrade] ";
		/// <summary>
		/// Reads as a sentence with its neighbours: "[LandArchGrade] Triangulation of " + "path
		/// surface" + " failed: " + the error message.
		/// </summary>
		public static string GetString368() => " failed: ";
		public static string GetString367() => "[LandArchGrade] Triangulation of ";
		public static string GetString366() => "path surface";
		public static string GetString274() => "graded paths";
		public static string GetString272() => "[LandArchGrade] Path overlap check failed: ";
		public static string GetString273() => "[LandArchGrade] Path grading failed: ";
		/// <summary>
		/// Ends with an open parenthesis that GetString255 can close after the reason:
		/// "...rebuilding (" + reason + ")".
		/// </summary>
		public static string GetString283() => "[LandArchGrade] Incremental terrain update failed, rebuilding (";
		public static string GetString255() => ")";
		public static string GetString286() => "[LandArchGrade] A hole outline could not be added as a hole; it is kept as a plain outline.";
		public static string GetString287() => "[LandArchGrade] The terrain input is not valid for triangulation.";
		public static string GetString288() => "[LandArchGrade] Constrained triangulation failed: ";
		public static string GetString289() => "[LandArchGrade] Retrying without constraints.";
		public static string GetString290() => "[LandArchGrade] Triangulation without constraints failed: ";
		public static string GetString301() => "[LandArchGrade] Could not read the stored existing terrain: ";
		public static string GetString313() => "[LandArchGrade] Could not read the georeference: ";
		public static string GetString314() => "[LandArchGrade] Hover pick failed: ";
		public static string ContourBuildFailed() => "[LandArchGrade] Contour build failed: ";
		public static string ContourErrorPrefix() => "[LandArchGrade] Slope map contours failed: ";
		public static string StepFailedPrefix() => "[LandArchGrade] Export step failed: ";
		public static string StepErrorSeparator() => " (";

		// Argument names and exception messages
		public static string GetString284() => "geometry";
		/// <summary>
		/// Three is the least point count that forms one triangle; GetString271 states the same
		/// limit for what is left after clean-up.
		/// </summary>
		public static string GetString285() => "At least three points are needed to triangulate.";
		public static string GetString291() => "triangulation";
		public static string GetString292() => "sourcePoints";
		public static string GetString293() => "mesh";

		// Incremental triangulation (Triangulator2)
		public static string GetString249() => "Incremental triangulation needs a mesh, its input and the sketches.";
		public static string GetString250() => "Incremental triangulation does not support outlines.";
		public static string GetString251() => "Incremental triangulation does not support extra points.";
		/// <summary>
		/// Built up with counts as GetString252 + n + GetString253 + d + GetString254 + m +
		/// GetString255. For example: "Input points do not match the mesh vertices (points: 10,
		/// distinct: 9, matched: 8)".
		/// </summary>
		public static string GetString252() => "Input points do not match the mesh vertices (points: ";
		public static string GetString253() => ", distinct: ";
		public static string GetString254() => ", matched: ";
		public static string GetString256() => "The convex hull of the input has fewer than three points.";

		// Input clean-up report (SurfaceBuilder)
		public static string GetString257() => "Removed ";
		/// <summary>
		/// Each report line is a verb piece, a count and a tail. "Removed " reads with the invalid,
		/// consecutive-duplicate, collinear and snapping-duplicate tails; "Dropped ", "Snapped "
		/// and "Inserted " read with theirs. For example, "Removed " + 2 + " invalid point(s)."
		/// </summary>
		public static string GetString258() => " invalid point(s).";
		public static string GetString259() => "Removed the closing duplicate of ";
		public static string GetString260() => " closed outline(s).";
		public static string GetString261() => " consecutive duplicate point(s).";
		public static string GetString262() => " collinear vertices.";
		public static string GetString263() => "Dropped ";
		public static string GetString264() => " spot height(s) lying on break lines or outlines.";
		public static string GetString265() => "Snapped ";
		public static string GetString266() => " break line end(s) onto nearby lines.";
		public static string GetString267() => "Inserted ";
		public static string GetString268() => " vertices where lines touch.";
		public static string GetString269() => " vertices where lines cross.";
		public static string GetString270() => " duplicate point(s) left by snapping and splitting.";
		public static string GetString271() => "Fewer than three points remain; the terrain cannot be triangulated.";

		// Mesh validation log (ModelValidator)
		public static string GetString129() => "Triangle {0} is flat or inverted.";
		public static string GetString130() => "ModelValidator.Validate";
		public static string GetString131() => "A triangle is linked to itself as its own neighbour.";
		public static string GetString132() => "Two neighbouring triangles disagree on their shared edge.";
		public static string GetString133() => "Vertex ";
		public static string GetString134() => " is not connected to any triangle.";
		/// <summary>
		/// Composite formats: GetString129 takes one argument and this one takes two, and
		/// string.Format throws FormatException if fewer are passed. string.Format(text, 5, 7)
		/// gives "Triangles 5 and 7 are not locally Delaunay."
		/// </summary>
		public static string GetString135() => "Triangles {0} and {1} are not locally Delaunay.";
		public static string GetString136() => "ModelValidator.CheckDelaunay";

		// Number formats and label pieces
		public static string GetString24() => ":";
		/// <summary>
		/// As .NET custom numeric formats, "0.0" keeps one decimal (12.34 gives "12.3") and "0"
		/// keeps none (12.6 gives "13"). "#" differs from "0" in that a value of zero formats as an
		/// empty string.
		/// </summary>
		public static string GetString51() => "0.0";
		public static string GetString52() => "%";
		public static string GetString53() => "1:";
		public static string GetString54() => "0";
		public static string GetString112() => " ";
		public static string GetString128() => "";
		public static string GetString213() => "#";
		/// <summary>
		/// Used as a DateTime format, "o" is the round-trip form, which keeps fractional seconds
		/// and the offset or the Z suffix.
		/// </summary>
		public static string GetString299() => "o";

		// Panel messages (JSON objects passed to the page) and values
		public static string GetString3() => "light";
		public static string GetString4() => "dark";
		public static string GetString6() => "\"}";
		public static string GetString34() => "}";
		/// <summary>
		/// Lower-case JSON literals, unlike bool.ToString(), which gives "True" and "False"; JSON
		/// parsers accept only the lower-case form.
		/// </summary>
		public static string GetString48() => "false";
		public static string GetString49() => "true";
		/// <summary>
		/// Opens the object without closing it. The fragments that start with a comma append to it,
		/// and GetString308 closes it: "{\"existingTerrain\":true" + ",\"sourceVersion\":3" + "}".
		/// </summary>
		public static string GetString302() => "{\"existingTerrain\":true";
		/// <summary>
		/// Its {0} is written without quotes, so the argument must already be valid JSON, such as a
		/// number. GetString303 and GetString304 quote theirs, so their arguments need backslashes
		/// and quotes escaped first.
		/// </summary>
		public static string GetString88() => ",\"sourceVersion\":{0}";
		public static string GetString303() => ",\"sourceName\":\"{0}\"";
		public static string GetString304() => ",\"captureTime\":\"{0}\"";
		/// <summary>
		/// Has a lone brace and no placeholder, so it is appended as it is; passed through
		/// string.Format, it would throw FormatException for the unmatched brace.
		/// </summary>
		public static string GetString305() => ",\"bounds\":{";
		/// <summary>
		/// Has no leading comma because it follows the opening brace of GetString305 directly.
		/// </summary>
		public static string GetString306() => "\"min\":[{0},{1},{2}]";
		/// <summary>
		/// {0} to {2} take the max corner; when this text goes through string.Format, each doubled
		/// brace is written as a single brace.
		/// </summary>
		public static string GetString307() => ",\"max\":[{0},{1},{2}]}}";
		public static string GetString308() => "}";
		/// <summary>
		/// A complete object on its own, not a fragment to combine with the ones above.
		/// </summary>
		public static string GetString309() => "{\"existingTerrain\":false}";
		/// <summary>
		/// Replacement pairs for JSON strings: backslashes (GetString310 to GetString311) must be
		/// replaced before quotes (GetString93 to GetString94). Otherwise the backslash put before
		/// each quote is doubled again: a"b gives a\"b in that order, but a\\"b in the reverse
		/// order.
		/// </summary>
		public static string GetString310() => "\\";
		public static string GetString311() => "\\\\";
		public static string GetString93() => "\"";
		public static string GetString94() => "\\\"";
		public static string GetString241() => "1";

		// User data: descriptions, archive names and keys
		public static string GetString315() => "LandArchGrade boundary";
		public static string GetString325() => "LandArchGrade break line";
		public static string GetString329() => "LandArchGrade hole";
		public static string GetString332() => "LandArchGrade region";
		public static string GetString341() => "LandArchGrade pad";
		public static string GetString344() => "LandArchGrade path";
		public static string GetString371() => "LandArchGrade ramp";
		public static string GetString323() => "BoundaryData";
		public static string GetString326() => "BreakLineData";
		public static string GetString330() => "HoleData";
		public static string GetString339() => "RegionData";
		public static string GetString342() => "PadData";
		public static string GetString365() => "PathData";
		/// <summary>
		/// Field keys inside the archives: a key renamed here no longer matches values written
		/// under the old key, so that data reads as absent.
		/// </summary>
		public static string GetString316() => "Version";
		public static string GetString317() => "Name";
		public static string GetString318() => "Group";
		public static string GetString319() => "IsEnabled";
		public static string GetString320() => "IsVisible";
		public static string GetString321() => "IsLegacy";
		public static string GetString322() => "Indices";
		public static string GetString333() => "RegionId";
		public static string GetString334() => "Category";
		public static string GetString335() => "Tolerance";
		public static string GetString336() => "Source";
		public static string GetString337() => "Label";
		public static string GetString338() => "Comment";
		public static string GetString345() => "Width";
		public static string GetString346() => "Spacing";
		public static string GetString347() => "StepLength";
		public static string GetString348() => "Height";
		public static string GetString349() => "Steps";
		public static string GetString350() => "Offset";
		public static string GetString351() => "PathTolerance";
		public static string GetString352() => "Smooth";
		public static string GetString353() => "Divisions";
		public static string GetString354() => "Count";
		public static string GetString355() => "MinSlope";
		public static string GetString356() => "MaxSlope";
		public static string GetString357() => "BaseElevation";
		public static string GetString358() => "TopElevation";
		public static string GetString359() => "Visible";
		public static string GetString360() => "Closed";
		public static string GetString361() => "Margin";
		public static string GetString362() => "Scale";
		public static string GetString363() => "Filled";
		public static string GetString364() => "Samples";
		public static string GetString370() => "AU";
		public static string GetString372() => "ClearWidth";

		// License
		public static string DefaultKeyStatus() => "active";
		public static string ValidationFailedMessage() => "License validation failed.";
		public static string InstanceLimitMarker() => "activation limit";
		public static string EvictFailedMessage() => "Could not free a seat for this license.";
	}
}
