/*
 * Holds one set of ramp values (text labels, heights, dimensions, a slope percentage and a closed
 * flag) as plain read-write properties. Each property reads or writes its own backing field with
 * no checks, conversion or change notice.
 */
namespace App.Contours;

/// <summary>
/// Fields have no initializers, so a new instance holds null strings, zeros and false until they
/// are assigned.
/// </summary>
public class RampSettings2
{
    private string label;

    private string note;

    private double startHeight;

    private double endHeight;

    private double length;

    private double width;

    private double slopePercent;

    private double offset;

    private double margin;

    private bool isClosed;

    public string Label2
    {
        get { return label; }
        set { label = value; }
    }

    public string Note2
    {
        get { return note; }
        set { note = value; }
    }

    public double StartHeight2
    {
        get { return startHeight; }
        set { startHeight = value; }
    }

    public double EndHeight2
    {
        get { return endHeight; }
        set { endHeight = value; }
    }

    public double Length2
    {
        get { return length; }
        set { length = value; }
    }

    public double Width2
    {
        get { return width; }
        set { width = value; }
    }

    public double SlopePercent
    {
        get { return slopePercent; }
        set { slopePercent = value; }
    }

    public double Offset2
    {
        get { return offset; }
        set { offset = value; }
    }

    public double Margin2
    {
        get { return margin; }
        set { margin = value; }
    }

    public bool IsClosed2
    {
        get { return isClosed; }
        set { isClosed = value; }
    }
}
