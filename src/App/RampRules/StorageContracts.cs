/*
 * IIndexedStore adds per-index access to a vertex or a range on top of IMetricSource's counters.
 * IFileWriter and IFileReader both inherit Validate; the writer handles IReportWriter objects and
 * the reader handles ISiteModel ones, each through a path or a Stream.
 */
using System.IO;
using App.Commands;

namespace App.RampRules
{
    public interface IIndexedStore : IMetricSource
    {
        Vertex2D Get(int index);
        IRangeValues GetRange(int index);
    }

    public interface IFileWriter : IValidator
    {
        IReportWriter Open(string path);
        void Save(IReportWriter writer, string path);
        void SaveToStream(IReportWriter writer, Stream stream);
    }

    public interface IFileReader : IValidator
    {
        ISiteModel Load(string path);
        void Store(ISiteModel model, string path);
        void StoreToStream(ISiteModel model, Stream stream);
    }
}
