/*
 * Stores hole and material-region attributes as Rhino user data on curves, and adds those curves
 * to a document. HoleData and HoleCurveFactory follow the break line pattern: the factory builds a
 * polyline from the points, attaches the data, sets name, color and layer, and adds the curve.
 * RegionData adds a region GUID, category, tolerance, source, label and comment. Its factory
 * duplicates a given curve rather than building one from points. The region's color comes from the
 * document's material table, with a settings fallback, and each region that is added is recorded
 * in MaterialRegionOrder.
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
  /// Rhino identifies stored HoleData by this GUID, so it must stay fixed for existing files to
  /// load.
  /// </summary>
  [System.Runtime.InteropServices.Guid("0AD804C6-2F6C-41FA-8DF9-019919B69171")]
  public class HoleData : Rhino.DocObjects.Custom.UserData
  {
    /// <summary>
    /// Written into each saved dictionary; Read discards it, so no version check exists.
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
    public HoleData()
    {
      // 預設建構，不設定任何屬性
    }
    /// <summary>
    /// 建構子
    /// </summary>
    /// <param name="name">名稱</param>
    /// <param name="group">群組</param>
    public HoleData(string name = "", string group = "")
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
      get { return StringTable.GetString329(); }
    }

    /// <summary>
    /// 序列化行為設定
    /// </summary>
    public override bool ShouldWrite
    {
      // True makes Rhino persist this data through Write when the file is saved.
      get { return true; }
    }

    /// <summary>
    /// 深層複製當前洞口數據，避免多個物件共用同一個實例
    /// </summary>
    /// <returns>新的 HoleData 實例</returns>
    internal HoleData CreateCopy()
    {
      // The parameterless constructor plus OnDuplicate produces an independent copy with its own
      // index array.
      HoleData newData = new HoleData();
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
      // Any other source type is ignored without error, and the fields keep their values.
      if (source is HoleData other)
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
    /// 讀取洞口數據
    /// </summary>
    protected override bool Read(BinaryArchiveReader reader)
    {
      var dict = reader.ReadDictionary();
      // A missing dictionary makes Read report failure to Rhino.
      if (dict == null) return false;

      // 讀取版本號
      dict.GetInteger(StringTable.GetString316(), 0);

      // Each missing key falls back to an empty string or false.
      _name = dict.GetString(StringTable.GetString317(), string.Empty);
      _group = dict.GetString(StringTable.GetString318(), string.Empty);
      _isEnabled = dict.GetBool(StringTable.GetString319(), false);
      _isVisible = dict.GetBool(StringTable.GetString320(), false);
      // An empty or absent index string leaves _indices unchanged, null on a new instance.
      string? idxStr = dict.GetString(StringTable.GetString322(), null);
      if (!string.IsNullOrEmpty(idxStr))
        _indices = Sequences.ParseIntList(idxStr);
      return true;
    }

    /// <summary>
    /// 寫入洞口數據
    /// </summary>
    protected override bool Write(BinaryArchiveWriter writer)
    {
      var dict = new ArchivableDictionary(CurrentVersion, StringTable.GetString330());
      dict.Set(StringTable.GetString316(), CurrentVersion); // 設定版本號
      dict.Set(StringTable.GetString317(), Name);
      dict.Set(StringTable.GetString318(), Group);
      dict.Set(StringTable.GetString319(), IsEnabled);
      dict.Set(StringTable.GetString320(), IsVisible);
      // An empty array is skipped, so it reads back as null.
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
  /// 建立洞口方法
  /// </summary>
  public static class HoleCurveFactory
  {
    /// <summary>
    /// 建立洞口線
    /// </summary>
    /// <param name="doc">目標文件</param>
    /// <param name="points">點列（至少 2 個點）</param>
    /// <param name="name">名稱</param>
    /// <param name="group">群組</param>
    /// <returns>新建物件的 GUID，若失敗返回 Guid.Empty</returns>
    public static Guid AddHoleCurve(
      RhinoDoc doc,
      IList<Rhino.Geometry.Point3d> points,
      string name = "",
      string group = "")
    {
      // 使用 PolylineCurve 建立折線曲線
      var crv = new Rhino.Geometry.PolylineCurve(points);
      // Attached before AddCurve so the document object carries the hole data.
      crv.UserData.Add(new HoleData(name, group));

      // 物件屬性
      Rhino.DocObjects.ObjectAttributes attr = new Rhino.DocObjects.ObjectAttributes();
      // Empty names get a fixed default label; otherwise a fixed prefix is joined to the name.
      attr.Name = string.IsNullOrEmpty(name) ? StringTable.GetString276() : StringTable.GetString331() + name;
      // Hole color comes from plugin settings as a hex string, applied as the object's own color.
      attr.SetHexColor(LandArchGrade.Settings.PluginSettings.Instance.Hole.Color);
      // The hole goes on the layer index returned for the hole terrain layer.
      attr.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.Hole);

      // 新增到文件
      return doc.Objects.AddCurve(crv, attr);
    }
  }
  /// <summary>
  /// This GUID ties stored region data to this class; a different GUID would leave existing region
  /// data unread as RegionData.
  /// </summary>
  [System.Runtime.InteropServices.Guid("C9E47F20-3B18-4D45-9A42-8E3F7A6B1D2E")]
  public class RegionData : Rhino.DocObjects.Custom.UserData
  {
    private const int CurrentVersion = 2;

    private string _name = string.Empty;
    private string _group = string.Empty;
    private bool _isEnabled;
    private bool _isVisible;
    private int[]? _indices;
    /// <summary>
    /// Guid.Empty stands for a region with no id, and is also what an unparsable stored id becomes.
    /// </summary>
    private Guid _regionId = Guid.Empty;
    private string _category = string.Empty;
    /// <summary>
    /// Defaults to 0, the value Read uses when the key is absent.
    /// </summary>
    private double _tolerance;
    private string _source = string.Empty;
    private string _label = string.Empty;
    private string _comment = string.Empty;

    public string Name { get => _name; set => _name = value; }
    public string Group { get => _group; set => _group = value; }
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }
    public bool IsVisible { get => _isVisible; set => _isVisible = value; }
    public int[]? Indices { get => _indices; set => _indices = value; }
    public Guid RegionId { get => _regionId; set => _regionId = value; }
    public string Category { get => _category; set => _category = value; }
    public double Tolerance { get => _tolerance; set => _tolerance = value; }
    public string Source { get => _source; set => _source = value; }
    public string Label { get => _label; set => _label = value; }
    public string Comment { get => _comment; set => _comment = value; }

    /// <summary>
    /// Rhino needs this constructor to create an instance before calling Read.
    /// </summary>
    public RegionData()
    {
    }

    /// <summary>
    /// Sets the region id together with name and group; the other fields keep their defaults.
    /// </summary>
    public RegionData(Guid regionId, string name = "", string group = "")
    {
      RegionId = regionId;
      Name = name;
      Group = group;
    }

    /// <summary>
    /// Text Rhino shows to describe this user data; true below makes Rhino save the data with the
    /// file.
    /// </summary>
    public override string Description => StringTable.GetString332();
    public override bool ShouldWrite => true;

    /// <summary>
    /// Produces an independent copy through OnDuplicate, including a cloned index array.
    /// </summary>
    internal RegionData CreateCopy()
    {
      var newData = new RegionData();
      newData.OnDuplicate(this);
      return newData;
    }

    protected override void OnDuplicate(Rhino.DocObjects.Custom.UserData source)
    {
      // Only a RegionData source is copied; the index array is cloned so two objects do not share
      // it.
      if (source is RegionData other)
      {
        _name = other.Name;
        _group = other.Group;
        _isEnabled = other.IsEnabled;
        _isVisible = other.IsVisible;
        _regionId = other.RegionId;
        _indices = other.Indices != null ? (int[])other.Indices.Clone() : null;
        _category = other.Category;
        _tolerance = other.Tolerance;
        _source = other.Source;
        _label = other.Label;
        _comment = other.Comment;
      }
    }

    protected override bool Read(BinaryArchiveReader reader)
    {
      var dict = reader.ReadDictionary();
      if (dict == null) return false;

      // The version is read and dropped; records without the newer keys still load because each
      // Get call has a default.
      dict.GetInteger(StringTable.GetString316(), 0);
      _name = dict.GetString(StringTable.GetString317(), string.Empty);
      _group = dict.GetString(StringTable.GetString318(), string.Empty);
      _isEnabled = dict.GetBool(StringTable.GetString319(), false);
      _isVisible = dict.GetBool(StringTable.GetString320(), false);
      // The id is stored as text; a missing key gives null, TryParse fails, and the id becomes
      // Guid.Empty, as does a malformed string.
      string? idStr = dict.GetString(StringTable.GetString333(), null);
      _regionId = Guid.TryParse(idStr, out Guid parsedId) ? parsedId : Guid.Empty;
      string? idxStr = dict.GetString(StringTable.GetString322(), null);
      if (!string.IsNullOrEmpty(idxStr))
        _indices = Sequences.ParseIntList(idxStr);
      // The category, tolerance, source, label and comment keys each fall back to an empty string
      // or 0.0 when absent.
      _category = dict.GetString(StringTable.GetString334(), string.Empty);
      _tolerance = dict.GetDouble(StringTable.GetString335(), 0.0);
      _source = dict.GetString(StringTable.GetString336(), string.Empty);
      _label = dict.GetString(StringTable.GetString337(), string.Empty);
      _comment = dict.GetString(StringTable.GetString338(), string.Empty);
      return true;
    }

    protected override bool Write(BinaryArchiveWriter writer)
    {
      var dict = new ArchivableDictionary(CurrentVersion, StringTable.GetString339());
      dict.Set(StringTable.GetString316(), CurrentVersion);
      dict.Set(StringTable.GetString317(), Name);
      dict.Set(StringTable.GetString318(), Group);
      dict.Set(StringTable.GetString319(), IsEnabled);
      dict.Set(StringTable.GetString320(), IsVisible);
      // Stored with Guid.ToString, whose standard hyphenated form Guid.TryParse in Read accepts.
      dict.Set(StringTable.GetString333(), RegionId.ToString());
      if (Indices != null && Indices.Length > 0)
        dict.Set(StringTable.GetString322(), Sequences.FormatIntList(Indices));
      // Null text properties are written as empty strings, so every text key is always present in
      // the saved dictionary.
      dict.Set(StringTable.GetString334(), Category ?? string.Empty);
      dict.Set(StringTable.GetString335(), Tolerance);
      dict.Set(StringTable.GetString336(), Source ?? string.Empty);
      dict.Set(StringTable.GetString337(), Label ?? string.Empty);
      dict.Set(StringTable.GetString338(), Comment ?? string.Empty);
      writer.WriteDictionary(dict);
      return true;
    }
  }
}

namespace App.Contours
{
  public static class RegionCurveFactory
  {
    /// <summary>
    /// Adds a copy of outerCurve as a material region, returning its object id or Guid.Empty.
    /// </summary>
    public static Guid AddRegionCurve(
      Rhino.RhinoDoc doc,
      Rhino.Geometry.Curve outerCurve,
      Guid regionId,
      string name = "",
      string group = "")
    {
      // A null document or curve returns Guid.Empty before anything is added.
      if (doc == null || outerCurve == null) return Guid.Empty;

      // Works on a duplicate, so the caller's curve gets no user data.
      var crv = (Rhino.Geometry.Curve)outerCurve.Duplicate();
      crv.UserData.Add(new RegionData(regionId, name, group));

      var attr = new Rhino.DocObjects.ObjectAttributes();
      // An empty name gives a fixed default label; otherwise the name follows a fixed prefix.
      attr.Name = string.IsNullOrEmpty(name)
                  ? StringTable.GetString16()
                  : StringTable.GetString340() + name;
      // A color the material table gives for regionId wins; when the lookup yields null, the
      // MaterialRegion color from plugin settings is used.
      string matColor = LandArchGrade.Settings.MaterialTable.Load(doc)
                           .TryGetColorHex(regionId)
                        ?? LandArchGrade.Settings.PluginSettings.Instance.MaterialRegion.Color;
      attr.SetHexColor(matColor);
      // The region goes on the layer index returned for the material-region terrain layer.
      attr.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.MaterialRegion);

      var guid = doc.Objects.AddCurve(crv, attr);
      // AddCurve returns Guid.Empty on failure, so only a curve actually added is put on top of
      // the region order.
      if (guid != Guid.Empty)
        LandArchGrade.Settings.MaterialRegionOrder.AppendTop(doc, guid);
      return guid;
    }
  }
}
