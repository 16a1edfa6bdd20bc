namespace App.Contours;

/// <summary>
/// Předpočítané body (x, y, z) v model-space: samostatné body, skupiny bodů, obrysy,
/// volitelné extra body a 2D segmenty.
/// </summary>
public class GeometryBuffer
{
    public List<(double X, double Y, double Z)> Points => _pointsStore;
    public List<List<(double X, double Y, double Z)>> PointGroups => _pointGroupsStore;
    public List<List<(double X, double Y, double Z)>> Outlines => _outlinesStore;
    public List<(double X, double Y, double Z)>? ExtraPoints { get; set; }

    public bool UseExtraPoints { get; set; }

    public List<List<List<(double X, double Y)>>> Segments => _segmentsStore;

    /// <summary>
    /// Lazy memoized concat <see cref="ExtraPoints"/> (jen pokud <see cref="UseExtraPoints"/>)
    /// + <see cref="Points"/> + <see cref="PointGroups"/> + <see cref="Outlines"/>
    /// do jednoho flat seznamu.
    /// </summary>
    internal List<(double X, double Y, double Z)> AllPoints
    {
        get
        {
            if (_flattened != null)
                return _flattened;

            var all = new List<(double X, double Y, double Z)>();
            if (ExtraPoints != null && UseExtraPoints) all.AddRange(ExtraPoints);
            all.AddRange(Points);
            foreach (var group in PointGroups) all.AddRange(group);
            foreach (var outline in Outlines) all.AddRange(outline);

            _flattened = all;
            return all;
        }
    }

    private readonly List<(double X, double Y, double Z)> _pointsStore = new List<(double X, double Y, double Z)>();

    private readonly List<List<(double X, double Y, double Z)>> _pointGroupsStore =
        new List<List<(double X, double Y, double Z)>>();

    private readonly List<List<(double X, double Y, double Z)>> _outlinesStore =
        new List<List<(double X, double Y, double Z)>>();

    private readonly List<List<List<(double X, double Y)>>> _segmentsStore =
        new List<List<List<(double X, double Y)>>>();

    private List<(double X, double Y, double Z)>? _flattened;
}
