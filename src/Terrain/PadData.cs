using System;
using Rhino.FileIO;
using Rhino.Geometry;
using App.Resources;
using App.Contours;

namespace LandArchGrade.Terrain
{
  /// <summary>
  /// 基地範圍數據儲存類別
  /// </summary>
  [System.Runtime.InteropServices.Guid("A7B3C4D5-E6F7-4801-9234-567890ABCDEF")]
  public class PadData : Rhino.DocObjects.Custom.UserData
  {
    /// <summary>
    /// Written as the version key. Read discards it, so any field added later must load with its
    /// default when the key is absent.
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
    public PadData()
    {
      // 預設建構，不設定任何屬性
    }

    /// <summary>
    /// 建構子
    /// </summary>
    /// <param name="name">名稱</param>
    /// <param name="group">群組</param>
    public PadData(
      string name = "",
      string group = "")
    {
      Name = name;
      Group = group;
    }

    /// <summary>
    /// 數據描述
    /// </summary>
    public override string Description
    {
      get { return StringTable.GetString341(); }
    }

    /// <summary>
    /// 序列化行為設定
    /// </summary>
    public override bool ShouldWrite
    {
      get { return true; }
    }

    /// <summary>
    /// 深層複製當前基地數據，避免多個物件共用同一個實例
    /// </summary>
    /// <returns>新的 PadData 實例</returns>
    internal PadData CreateCopy()
    {
      // The parameterless constructor is chosen here, and OnDuplicate then fills every field.
      PadData newData = new PadData();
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
      // A source of another type leaves this instance unchanged.
      if (source is PadData other)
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
    /// 讀取基地數據
    /// </summary>
    protected override bool Read(BinaryArchiveReader reader)
    {
      // Returning false here happens before any field is assigned.
      var dict = reader.ReadDictionary();
      if (dict == null) return false;

      // 讀取版本號
      dict.GetInteger(StringTable.GetString316(), 0);

      _name = dict.GetString(StringTable.GetString317(), string.Empty);
      _group = dict.GetString(StringTable.GetString318(), string.Empty);
      _isEnabled = dict.GetBool(StringTable.GetString319(), false);
      _isVisible = dict.GetBool(StringTable.GetString320(), false);
      // An absent or empty index string leaves _indices as it was. Since Write skips empty arrays,
      // a zero-length array reloads as null.
      string? idxStr = dict.GetString(StringTable.GetString322(), null);
      if (!string.IsNullOrEmpty(idxStr))
        _indices = Sequences.ParseIntList(idxStr);
      return true;
    }

    /// <summary>
    /// 寫入基地數據
    /// </summary>
    protected override bool Write(BinaryArchiveWriter writer)
    {
      // The dictionary version and the version key both carry CurrentVersion.
      var dict = new Rhino.Collections.ArchivableDictionary(CurrentVersion, StringTable.GetString342());
      dict.Set(StringTable.GetString316(), CurrentVersion); // 設定版本號
      dict.Set(StringTable.GetString317(), Name);
      dict.Set(StringTable.GetString318(), Group);
      dict.Set(StringTable.GetString319(), IsEnabled);
      dict.Set(StringTable.GetString320(), IsVisible);
      // Null and zero-length index arrays are both left out of the archive.
      if (Indices != null && Indices.Length > 0)
        dict.Set(StringTable.GetString322(), Sequences.FormatIntList(Indices));
      writer.WriteDictionary(dict);
      return true;
    }
  }
}
