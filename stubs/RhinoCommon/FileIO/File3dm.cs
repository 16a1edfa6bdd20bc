// Stand-in for RhinoCommon (Rhino's API): Rhino.FileIO.File3dm, a model held in memory that turns into
// bytes and back. The bytes are the stand-in's own format (a header, then each object), not Rhino's .3dm.
using System.Text;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class File3dm
    {
        const string Header = "LandArchGrade stand-in 3dm 1";

        public File3dmObjectTable Objects { get; } = new();

        /// <summary>
        /// The options are not read, and every object goes through a mesh cast because this table
        /// only adds meshes. Rhino's File3dm honours settings such as the file version and stores
        /// all geometry types.
        /// </summary>
        public byte[] ToByteArray(File3dmWriteOptions options)
        {
            var stream = new MemoryStream();
            var archive = new BinaryArchiveWriter(stream);
            var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            writer.Write(Header);
            writer.Write(Objects.Count);
            foreach (var obj in Objects)
            {
                writer.Write(obj.Id.ToByteArray());
                writer.Flush();
                archive.WriteMesh((Mesh)obj.Geometry);
                archive.Flush();
            }
            return stream.ToArray();
        }

        /// <summary>Reads bytes written by ToByteArray; null when they are something else.</summary>
        public static File3dm FromByteArray(byte[] bytes)
        {
            try
            {
                var stream = new MemoryStream(bytes);
                var reader = new BinaryReader(stream);
                if (reader.ReadString() != Header) return null;
                var archive = new BinaryArchiveReader(stream);
                var model = new File3dm();
                for (int n = reader.ReadInt32(); n > 0; n--)
                {
                    var id = new Guid(reader.ReadBytes(16));
                    model.Objects.Add(new File3dmObject(id, archive.ReadMesh()));
                }
                return model;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }
    }

    public class File3dmWriteOptions { }

    public class File3dmObject
    {
        internal File3dmObject(Guid id, GeometryBase geometry)
        {
            Id = id;
            Geometry = geometry;
        }

        internal Guid Id { get; }
        public GeometryBase Geometry { get; }
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        readonly List<File3dmObject> m_objects = new();

        public int Count => m_objects.Count;

        /// <summary>Adds a copy of the mesh (with its user data).</summary>
        public Guid AddMesh(Mesh mesh)
        {
            if (mesh == null) return Guid.Empty;
            var obj = new File3dmObject(Guid.NewGuid(), mesh.DuplicateMesh());
            Add(obj);
            return obj.Id;
        }

        internal void Add(File3dmObject obj) => m_objects.Add(obj);

        public IEnumerator<File3dmObject> GetEnumerator() => m_objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
