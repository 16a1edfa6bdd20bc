/*
 * Checks a ramp only against limits stored on its own RampData: MaxGrade as the minimum length,
 * Radius as the maximum drop and Margin as the maximum rise. The remaining flags are forced true,
 * and no notes or warnings are added.
 */
using System;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace App.RampRules
{
    /// <summary>
    /// 按坡道数据自身给定的限值进行检测
    /// </summary>
    public class RampRuleLevel : ITerrainSource
    {
        public string Name => StringTable.CachedString435();
        public string Description => StringTable.CachedString1051();
        public string[] Tags => Array.Empty<string>();
        public string Source => StringTable.GetString128();

        public RampVerdict Build(RampInput input, RampData rampData)
        {
            var result = new RampVerdict
            {
                Span = input.Length,
                Rise = input.Width,
                Run = input.Drop,
                Slope = input.Rise,
                Label = StringTable.CachedString1051(),
                Code = StringTable.GetString128()
            };

            // Allows half a unit of slack, so a MaxGrade of 12 accepts a length of 11.6.
            result.IsWide = input.Length >= rampData.MaxGrade - 0.5;
            // A Radius or Margin of zero or less switches that check off, so every drop or rise
            // passes.
            result.HasSide = rampData.Radius <= 0.0 || input.Drop <= rampData.Radius;
            result.IsShallow = rampData.Margin <= 0.0 || input.Rise <= rampData.Margin;
            result.IsClear = true;
            result.IsLengthOk = true;
            result.IsGradeOk = true;
            result.IsSurfaceOk = true;
            result.Limit = rampData.MaxGrade;
            result.Offset = rampData.Radius;
            result.Ratio = rampData.Margin;
            result.IsValid = result.IsWide && result.HasSide && result.IsShallow;
            return result;
        }
    }
}
