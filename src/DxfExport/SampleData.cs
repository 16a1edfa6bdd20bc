/*
 * Pairs a value array and an index array, stored by reference without allocation or length checks.
 */
namespace DxfExport
{
    public class SampleData
    {
        private double[] m_Values;
        public double[] Values { get => m_Values; set => m_Values = value; }

        private int[] m_Indices;
        public int[] Indices { get => m_Indices; set => m_Indices = value; }
    }
}
