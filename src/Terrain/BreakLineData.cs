/*
 * Keeps break line attributes (name, group, enabled and visible flags, an optional index list) as
 * Rhino user data on a curve, and adds such curves to a document. BreakLineCurveFactory builds a
 * polyline from the given points, attaches a new BreakLineData, sets the object name, color and
 * layer, and adds the curve. Saving goes through Write and opening a file goes through Read, both
 * using one ArchivableDictionary keyed by StringTable strings. OnDuplicate copies every field and
 * clones the index array. SetHexColor switches an attribute set to its own hex color.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Collections;
using App.Resources;
using App.Contours;
using DxfExport;
using LandArchGrade.Terrain;

namespace LandArchGrade.Terrain
{
  /// <summary>
  /// Rhino matches stored user data to this class by this GUID, so changing it leaves data in
  /// existing files unread as BreakLineData.
  /// </summary>
  [System.Runtime.InteropServices.Guid("3E83C49C-CE90-41C4-B574-E453DB7AB720")]
  public class BreakLineData : Rhino.DocObjects.Custom.UserData
  {
    /// <summary>
    /// Written both as the dictionary version and under its own key; Read reads the stored value
    /// but no branch uses it.
    /// </summary>
    private const int CurrentVersion = 2; // 當前版本號

    /// <summary>
    /// 是否啟用
    /// </summary>
    private bool _isEnabled;

    /// <summary>
    /// 是否可見
    /// </summary>
    private bool _isVisible;

    /// <summary>
    /// 索引列（若有）
    /// </summary>
    private int[]? _indices;

    /// <summary>
    /// 名稱
    /// </summary>
    private string _name = string.Empty;

    /// <summary>
    /// 群組
    /// </summary>
    private string _group = string.Empty;

    /// <summary>
    /// 是否啟用
    /// </summary>
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }

    /// <summary>
    /// 名稱
    /// </summary>
    public string Name { get => _name; set => _name = value; }

    /// <summary>
    /// 群組
    /// </summary>
    public string Group { get => _group; set => _group = value; }

    /// <summary>
    /// 是否可見
    /// </summary>
    public bool IsVisible { get => _isVisible; set => _isVisible = value; }

    /// <summary>
    /// 索引列（若有）
    /// </summary>
    public int[]? Indices { get => _indices; set => _indices = value; }

    /// <summary>
    /// 無參數建構子（供 Rhino 序列化/反序列化使用）
    /// </summary>
    public BreakLineData()
    {
      // 預設建構，不設定任何屬性
    }
    /// <summary>
    /// 建構子
    /// </summary>
    /// <param name="name">名稱</param>
    /// <param name="group">群組</param>
    public BreakLineData(string name = "", string group = "")
    {
      Name = name;
      Group = group;
    }

    /// <summary>
    /// 數據描述
    /// </summary>
    public override string Description
    {
      // Text Rhino shows to describe this user data.
      get { return StringTable.GetString325(); }
    }

    /// <summary>
    /// 序列化行為設定
    /// </summary>
    public override bool ShouldWrite
    {
      // Returning true makes Rhino call Write when the document is saved, so the data persists in
      // the file.
      get { return true; }
    }

    /// <summary>
    /// 深層複製當前打斷線數據，避免多個物件共用同一個實例
    /// </summary>
    /// <returns>新的 BreakLineData 實例</returns>
    internal BreakLineData CreateCopy()
    {
      // Starts from the parameterless constructor and fills every field through OnDuplicate, so
      // the copy gets its own index array.
      BreakLineData newData = new BreakLineData();
      // 使用 RhinoCommon 的內建複製方法，確保所有屬性正確複製
      newData.OnDuplicate(this);
      return newData;
    }

    /// <summary>
    /// 複製用戶數據時的回調 - 用於正確處理物件複製操作
    /// </summary>
    /// <param name="source">源用戶數據</param>
    protected override void OnDuplicate(Rhino.DocObjects.Custom.UserData source)
    {
      // A source of any other type copies nothing, and the fields keep their current values.
      if (source is BreakLineData other)
      {
        _name = other.Name;
        _group = other.Group;
        _isEnabled = other.IsEnabled;
        _isVisible = other.IsVisible;
        // 深層複製整數陣列，確保 undo/redo 時不會與其他物件共用引用
        _indices = other.Indices != null
          ? (int[])other.Indices.Clone()
          : null;
      }
    }

    /// <summary>
    /// 讀取打斷線數據
    /// </summary>
    protected override bool Read(BinaryArchiveReader reader)
    {
      var dict = reader.ReadDictionary();
      // Returning false reports a failed read to Rhino when no dictionary could be read.
      if (dict == null) return false;

      // The stored version is read and discarded, so every version is read with the same keys.
      dict.GetInteger(StringTable.GetString316(), 0);

      // Missing keys fall back to empty strings and false, so a record that lacks a field still
      // loads.
      _name = dict.GetString(StringTable.GetString317(), string.Empty);
      _group = dict.GetString(StringTable.GetString318(), string.Empty);
      _isEnabled = dict.GetBool(StringTable.GetString319(), false);
      _isVisible = dict.GetBool(StringTable.GetString320(), false);
      // An absent or empty index string leaves _indices as it was, which is null on a fresh
      // instance.
      string? idxStr = dict.GetString(StringTable.GetString322(), null);
      if (!string.IsNullOrEmpty(idxStr))
        _indices = Sequences.ParseIntList(idxStr);
      return true;
    }

    /// <summary>
    /// 寫入打斷線數據
    /// </summary>
    protected override bool Write(BinaryArchiveWriter writer)
    {
      var dict = new ArchivableDictionary(CurrentVersion, StringTable.GetString326());
      dict.Set(StringTable.GetString316(), CurrentVersion);
      dict.Set(StringTable.GetString317(), Name);
      dict.Set(StringTable.GetString318(), Group);
      dict.Set(StringTable.GetString319(), IsEnabled);
      dict.Set(StringTable.GetString320(), IsVisible);
      // An empty array is not written, so Indices = new int[0] comes back as null after saving and
      // reopening.
      if (Indices != null && Indices.Length > 0)
        dict.Set(StringTable.GetString322(), Sequences.FormatIntList(Indices));
      writer.WriteDictionary(dict);
      return true;
    }
  }
}

namespace App.Contours
{
  /// <summary>
  /// 建立打斷線方法
  /// </summary>
  public static class BreakLineCurveFactory
  {
    /// <summary>
    /// 建立打斷線
    /// </summary>
    /// <param name="doc">目標文件</param>
    /// <param name="points">點列（至少 2 個點）</param>
    /// <param name="name">名稱</param>
    /// <param name="group">群組</param>
    /// <returns>新建物件的 GUID，若失敗返回 Guid.Empty</returns>
    public static Guid AddBreakLineCurve(
      RhinoDoc doc,
      IList<Rhino.Geometry.Point3d> points,
      string name = "",
      string group = "")
    {
      // 使用 PolylineCurve 建立折線曲線
      var crv = new Rhino.Geometry.PolylineCurve(points);
      // The data is attached to the geometry before AddCurve, so the added object carries it.
      crv.UserData.Add(new BreakLineData(name, group));

      // 物件屬性
      Rhino.DocObjects.ObjectAttributes attr = new Rhino.DocObjects.ObjectAttributes();
      // An empty name gives a fixed default label; otherwise the name is appended to a fixed
      // prefix.
      attr.Name = string.IsNullOrEmpty(name)
                    ? StringTable.GetString328()
                    : StringTable.GetString327() + name;
      // The break line color comes from plugin settings as a hex string.
      attr.SetHexColor(LandArchGrade.Settings.PluginSettings.Instance.BreakLine.Color);
      // The break line goes on the layer index returned for the break line terrain layer.
      attr.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.BreakLine);

      // 新增到文件
      return doc.Objects.AddCurve(crv, attr);
    }
  }

  internal static class ObjectAttributeExtensions
  {
    internal static void SetHexColor(this Rhino.DocObjects.ObjectAttributes attr, string colorHex)
    {
      // The color source has to be ColorFromObject, or Rhino draws the layer color and ignores
      // ObjectColor.
      attr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
      // FromHtml parses HTML-style strings such as "#FF0000".
      attr.ObjectColor = System.Drawing.ColorTranslator.FromHtml(colorHex);
    }
  }
}
