/*
 * A plain result record that a ramp rule's Build fills in: the input measurements echoed back, the
 * limits that were applied, one flag per check, and IsValid, which every rule shown sets to the
 * AND of those flags and !IsRejected. Margin defaults to -1, and Notes collects message strings.
 */
using System.Collections.Generic;

namespace App.Contours;
public class RampVerdict 
{
    public double Span { get; set; }

    public double Rise { get; set; }

    public double Run { get; set; }

    public double Slope { get; set; }

    public bool IsWide { get; set; }

    public bool HasSide { get; set; }

    public bool IsShallow { get; set; }

    public bool IsClear { get; set; }

    public bool IsLengthOk { get; set; }

    public bool IsGradeOk { get; set; }

    public bool IsSurfaceOk { get; set; }

    public bool IsValid { get; set; }

    public double Limit { get; set; }

    public double Offset { get; set; }

    public double Ratio { get; set; }

    public double Tolerance { get; set; }

    public double Margin { get; set; } = -1;

    public double Step { get; set; }

    public double Cap { get; set; }

    public string Label { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public bool IsRejected { get; set; }

    public List<string> Notes { get; set; } = new List<string>(2);
}
