/*
 * Holds one set of grading settings as Rhino user data on a document object and stores them in the
 * file archive as a single ArchivableDictionary. Write saves each property under a key taken from
 * the string table, but skips some zero or negative values and empty arrays. Read looks up the
 * same keys, each with its own fallback, so a skipped value reads back as that fallback. Duplicate
 * and OnDuplicate copy every property and clone the two arrays, so a copy never shares them with
 * its source.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.Collections;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using App.Contours;
using static App.Resources.StringTable;

namespace LandArchGrade.Terrain
{
     /// <summary>
     /// Rhino uses this Guid to match user data stored in a file to this class, so changing it
     /// leaves data in existing files without a class to read it.
     /// </summary>
     [Guid("9C3D4E5F-7081-9012-CDEF-012345678903")]
     public class PathData : UserData
     {
          /// <summary>
          /// Stored both as the dictionary's version and as its own entry. Read fetches that entry
          /// but never branches on it, so any format change must still work with Read's
          /// key-and-fallback lookups.
          /// </summary>
          private const int CurrentVersion = 3;

          private string _routeName = string.Empty;
          public string Label
          {
               get { return this._routeName; }
               set { this._routeName = value; }
          }

          private string _description = string.Empty;
          public string Tag
          {
               get { return this._description; }
               set { this._description = value; }
          }

          private bool _isPerimeter;
          public bool ShowGrid
          {
               get { return this._isPerimeter; }
               set { this._isPerimeter = value; }
          }

          private bool _isBounds;
          public bool ShowContour
          {
               get { return this._isBounds; }
               set { this._isBounds = value; }
          }

          /// <summary>
          /// Null until assigned. Write leaves it out when it is null or empty, and Read leaves it
          /// untouched when no text is stored, so an empty array comes back as null on a new
          /// instance.
          /// </summary>
          private int[] _terraceIndices;
          public int[] Indices
          {
               get { return this._terraceIndices; }
               set { this._terraceIndices = value; }
          }

          /// <summary>
          /// Read always assigns this from the parsed text, even when the key is missing. Write
          /// stores it only if some element is positive.
          /// </summary>
          private double[] _segmentElevations;
          public double[] Samples
          {
               get { return this._segmentElevations; }
               set { this._segmentElevations = value; }
          }

          /// <summary>
          /// Initial values like this one hold only until Read or OnDuplicate runs. Read replaces
          /// every scalar property with the stored value or its own fallback, which is 2.0 for this
          /// one.
          /// </summary>
          private double _terraceWidth = 1.2;
          public double Width
          {
               get { return this._terraceWidth; }
               set { this._terraceWidth = value; }
          }

          private double _terraceSlope;
          public double Spacing
          {
               get { return this._terraceSlope; }
               set { this._terraceSlope = value; }
          }

          private double _cornerWidth = 0.15;
          public double Height
          {
               get { return this._cornerWidth; }
               set { this._cornerWidth = value; }
          }

          private int _numberOfPads;
          public int Steps
          {
               get { return this._numberOfPads; }
               set { this._numberOfPads = value; }
          }

          private double _padSpacing = 2.0;
          public double Offset
          {
               get { return this._padSpacing; }
               set { this._padSpacing = value; }
          }

          private double _nameOffset = 0.02;
          public double Tolerance
          {
               get { return this._nameOffset; }
               set { this._nameOffset = value; }
          }

          private bool _hasNoDigSlope;
          public bool UseSmoothing
          {
               get { return this._hasNoDigSlope; }
               set { this._hasNoDigSlope = value; }
          }

          private int _noDigCount;
          public int Divisions
          {
               get { return this._noDigCount; }
               set { this._noDigCount = value; }
          }

          private int _noDigStartBench;
          public int Count
          {
               get { return this._noDigStartBench; }
               set { this._noDigStartBench = value; }
          }

          /// <summary>
          /// This value and the next three are written only when they are positive, so zero or
          /// negative values are never stored.
          /// </summary>
          private double _noDigSlope;
          public double MinSlope
          {
               get { return this._noDigSlope; }
               set { this._noDigSlope = value; }
          }

          private double _noDigStartSlope;
          public double MaxSlope
          {
               get { return this._noDigStartSlope; }
               set { this._noDigStartSlope = value; }
          }

          private double _noDigWidth;
          public double BaseElevation
          {
               get { return this._noDigWidth; }
               set { this._noDigWidth = value; }
          }

          private double _noDigTopOffset;
          public double TopElevation
          {
               get { return this._noDigTopOffset; }
               set { this._noDigTopOffset = value; }
          }

          private bool _useOtherIfNoIntersect = true;
          public bool Visible
          {
               get { return this._useOtherIfNoIntersect; }
               set { this._useOtherIfNoIntersect = value; }
          }

          private bool _allTerrainAccess;
          public bool Closed
          {
               get { return this._allTerrainAccess; }
               set { this._allTerrainAccess = value; }
          }

          private double _crestSlope = 20.0;
          public double Margin
          {
               get { return this._crestSlope; }
               set { this._crestSlope = value; }
          }

          private double _crestTolerance = 1.0;
          public double Scale
          {
               get { return this._crestTolerance; }
               set { this._crestTolerance = value; }
          }

          private bool _useTerrainHeight = true;
          public bool Filled
          {
               get { return this._useTerrainHeight; }
               set { this._useTerrainHeight = value; }
          }

          /// <summary>
          /// Text for this user data, taken from the string table.
          /// </summary>
          public override string Description => GetString344();

          /// <summary>
          /// Returning true makes Rhino call Write for this data on every save, whatever the
          /// property values are.
          /// </summary>
          public override bool ShouldWrite => true;

          /// <summary>
          /// Builds a new instance and fills it through OnDuplicate, so both duplication paths copy
          /// fields the same way.
          /// </summary>
          internal PathData Duplicate()
          {
               var pd = new PathData();
               pd.OnDuplicate(this);
               return pd;
          }

          protected override void OnDuplicate(UserData source)
          {
               // If the source is any other UserData type, nothing is copied and this instance
               // keeps its current values.
               if (source is PathData sourceData)
               {
                    this.Label = sourceData.Label;
                    this.Tag = sourceData.Tag;
                    this.ShowGrid = sourceData.ShowGrid;
                    this.ShowContour = sourceData.ShowContour;
                    this.Width = sourceData.Width;
                    this.Spacing = sourceData.Spacing;
                    this.Height = sourceData.Height;
                    this.Steps = sourceData.Steps;
                    this.Offset = sourceData.Offset;
                    this.Tolerance = sourceData.Tolerance;
                    this.UseSmoothing = sourceData.UseSmoothing;
                    this.Divisions = sourceData.Divisions;
                    this.Count = sourceData.Count;
                    this.MinSlope = sourceData.MinSlope;
                    this.MaxSlope = sourceData.MaxSlope;
                    this.BaseElevation = sourceData.BaseElevation;
                    this.TopElevation = sourceData.TopElevation;
                    this.Visible = sourceData.Visible;
                    this.Closed = sourceData.Closed;
                    this.Margin = sourceData.Margin;
                    this.Scale = sourceData.Scale;
                    this.Filled = sourceData.Filled;
                    // Clone gives a separate array of value-type elements, so editing the copy's
                    // indices or samples never changes the source.
                    this.Indices = sourceData.Indices != null ? (int[])sourceData.Indices.Clone() : null;
                    this.Samples = sourceData.Samples != null ? (double[])sourceData.Samples.Clone() : null;
               }
          }

          protected override bool Read(BinaryArchiveReader archive)
          {
               // If there is no dictionary, Read returns false before any property is changed.
               var dict = archive.ReadDictionary();
               if (dict == null)
               {
                    return false;
               }

               // The stored version is read and thrown away. All keys below are read the same way
               // whatever version wrote them.
               _ = dict.GetInteger(GetString316(), 0);

               this.Label = dict.GetString(GetString317(), string.Empty);
               this.Tag = dict.GetString(GetString318(), string.Empty);
               this.ShowGrid = dict.GetBool(GetString319(), false);
               this.ShowContour = dict.GetBool(GetString320(), false);
               // A missing key gives 2.0 here, not the field's initial 1.2.
               this.Width = dict.GetDouble(GetString345(), 2.0);
               // Tries a second key when the first is missing, then falls back to 0. Write only
               // ever stores the first key, so a save-and-reload moves any value found under the
               // second key to the first.
               this.Spacing = dict.GetDouble(GetString346(), dict.GetDouble(GetString347(), 0));
               this.Height = dict.GetDouble(GetString348(), 0.15);
               this.Steps = dict.GetInteger(GetString349(), 0);
               this.Offset = dict.GetDouble(GetString350(), 2.0);
               this.Tolerance = dict.GetDouble(GetString351(), 0.02);
               this.UseSmoothing = dict.GetBool(GetString352(), false);
               this.Divisions = dict.GetInteger(GetString353(), 0);
               this.Count = dict.GetInteger(GetString354(), 0);
               // A missing key gives 0, and that 0 also goes through ClampToNonNegative. For
               // example, MinSlope = -0.5 is not written, so on reload it is read as 0.
               this.MinSlope = GradingGeometry2.ClampToNonNegative(dict.GetDouble(GetString355(), 0));
               this.MaxSlope = GradingGeometry2.ClampToNonNegative(dict.GetDouble(GetString356(), 0));
               this.BaseElevation = GradingGeometry2.ClampToNonNegative(dict.GetDouble(GetString357(), 0));
               this.TopElevation = GradingGeometry2.ClampToNonNegative(dict.GetDouble(GetString358(), 0));
               this.Visible = dict.GetBool(GetString359(), true);
               this.Closed = dict.GetBool(GetString360(), false);
               this.Margin = dict.GetDouble(GetString361(), 20.0);
               this.Scale = dict.GetDouble(GetString362(), 1.0);
               this.Filled = dict.GetBool(GetString363(), true);

               // Indices changes only when non-empty text is stored, which matches Write skipping
               // null or empty arrays.
               var indicesString = dict.GetString(GetString322(), null);
               if (!string.IsNullOrEmpty(indicesString))
               {
                    // The text here is whatever FormatIntList produced in Write, so the parse and
                    // format helpers must stay in step.
                    this.Indices = Sequences.ParseIntList(indicesString);
               }

               // If the key is missing, null is passed in and Samples becomes whatever
               // ParseDoubleList returns for null.
               this.Samples = Sequences.ParseDoubleList(dict.GetString(GetString364(), null));

               return true;
          }

          protected override bool Write(BinaryArchiveWriter archive)
          {
               // The version and name given here label the dictionary as a whole. The version is
               // also stored under its own key just below.
               var dict = new ArchivableDictionary(CurrentVersion, GetString365());
               dict.Set(GetString316(), CurrentVersion);
               dict.Set(GetString317(), this.Label);
               dict.Set(GetString318(), this.Tag);
               dict.Set(GetString319(), this.ShowGrid);
               dict.Set(GetString320(), this.ShowContour);
               dict.Set(GetString345(), this.Width);
               dict.Set(GetString346(), this.Spacing);
               dict.Set(GetString348(), this.Height);
               dict.Set(GetString349(), this.Steps);
               dict.Set(GetString350(), this.Offset);
               dict.Set(GetString351(), this.Tolerance);
               dict.Set(GetString352(), this.UseSmoothing);
               dict.Set(GetString353(), this.Divisions);
               dict.Set(GetString354(), this.Count);

               // A value of 0 or less is left out. On read the missing key falls back to 0, so,
               // for example, a value of 0 saves nothing and reads back as 0.
               if (this.MinSlope > 0)
               {
                    dict.Set(GetString355(), this.MinSlope);
               }

               if (this.MaxSlope > 0)
               {
                    dict.Set(GetString356(), this.MaxSlope);
               }

               if (this.BaseElevation > 0)
               {
                    dict.Set(GetString357(), this.BaseElevation);
               }

               if (this.TopElevation > 0)
               {
                    dict.Set(GetString358(), this.TopElevation);
               }

               dict.Set(GetString359(), this.Visible);
               dict.Set(GetString360(), this.Closed);
               dict.Set(GetString361(), this.Margin);
               dict.Set(GetString362(), this.Scale);
               dict.Set(GetString363(), this.Filled);

               // Only a non-null array with at least one element is written as text.
               if (this.Indices != null && this.Indices.Length > 0)
               {
                    dict.Set(GetString322(), Sequences.FormatIntList(this.Indices));
               }

               if (this.Samples != null)
               {
                    // A sample array with no positive element, such as {0, -1, 0}, is not written
                    // at all, so it is lost on reload.
                    bool hasValues = this.Samples.Any(v => v > 0);
                    if (hasValues)
                    {
                         dict.Set(GetString364(), Sequences.FormatDoubleList(this.Samples));
                    }
               }

               // Everything goes into this one dictionary, which is what Read fetches with
               // ReadDictionary.
               archive.WriteDictionary(dict);
               return true;
          }
     }
}
