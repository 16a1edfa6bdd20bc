namespace App.Contours
{
    /// <summary>
    /// Cut/fill statistics of <see cref="DeviationMapper.CompareMeshes"/>; volumes and areas in document units.
    /// </summary>
    public sealed class CutFillResult
    {
        /// <summary>
        /// Every field stays zero when HasResult is false. MaxCut is stored as a positive depth,
        /// MaxFill as a positive height.
        /// </summary>
        public bool HasResult { get; set; }
        public double CutVolume { get; set; }
        public double FillVolume { get; set; }
        /// <summary>
        /// Cut minus fill, so the value is positive when more is cut than filled.
        /// </summary>
        public double NetVolume { get; set; }
        public double CutArea { get; set; }
        public double FillArea { get; set; }
        public double TotalArea { get; set; }
        public double MaxCut { get; set; }
        public double MaxFill { get; set; }
    }
}
