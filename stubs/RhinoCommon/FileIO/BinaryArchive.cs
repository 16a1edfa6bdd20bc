// Stand-in for RhinoCommon (Rhino's API): Rhino.FileIO.BinaryArchiveWriter/Reader over a binary stream:
// dictionaries for UserData.Write/Read, and (inside the stand-in) meshes and the user data on them.
using System.Drawing;
using Rhino.Collections;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class BinaryArchiveWriter
    {
        readonly BinaryWriter m_writer;

        internal BinaryArchiveWriter(Stream stream) { m_writer = new BinaryWriter(stream); }

        /// <summary>
        /// The dictionary is written as a plain sequence of version, name, entry count and tagged
        /// entries. Rhino writes it inside the chunked openNURBS archive format.
        /// </summary>
        public void WriteDictionary(ArchivableDictionary dictionary)
        {
            var w = m_writer;
            w.Write(dictionary.Version);
            WriteString(dictionary.Name);
            w.Write(dictionary.Values.Count);
            foreach (var (key, value) in dictionary.Values)
            {
                w.Write(key);
                switch (value)
                {
                    case int i: w.Write((byte)1); w.Write(i); break;
                    case string s: w.Write((byte)2); w.Write(s); break;
                    case bool b: w.Write((byte)3); w.Write(b); break;
                    case double d: w.Write((byte)4); w.Write(d); break;
                    default: w.Write((byte)0); break;
                }
            }
        }

        /// <summary>Vertices, faces, vertex normals, vertex colours, then the user data that ShouldWrite.</summary>
        internal void WriteMesh(Mesh mesh)
        {
            var w = m_writer;
            w.Write(mesh.Vertices.Count);
            foreach (var v in mesh.Vertices) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
            w.Write(mesh.Faces.Count);
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                w.Write(f.A); w.Write(f.B); w.Write(f.C); w.Write(f.D);
            }
            w.Write(mesh.Normals.Count);
            for (int i = 0; i < mesh.Normals.Count; i++)
            {
                var n = mesh.Normals[i];
                w.Write(n.X); w.Write(n.Y); w.Write(n.Z);
            }
            w.Write(mesh.VertexColors.Count);
            for (int i = 0; i < mesh.VertexColors.Count; i++) w.Write(mesh.VertexColors[i].ToArgb());
            WriteUserData(mesh.UserData);
        }

        /// <summary>Each item as its class name and a length-prefixed block, so unknown classes can be skipped.</summary>
        void WriteUserData(UserDataList list)
        {
            var items = list.Items.Where(u => u.ShouldWrite).ToList();
            m_writer.Write(items.Count);
            foreach (var item in items)
            {
                var block = new MemoryStream();
                item.WriteTo(new BinaryArchiveWriter(block));
                // An item is identified by its .NET assembly-qualified type name. Rhino identifies
                // user data classes by their class Guid.
                m_writer.Write(item.GetType().AssemblyQualifiedName);
                m_writer.Write((int)block.Length);
                m_writer.Write(block.ToArray());
            }
        }

        void WriteString(string s)
        {
            m_writer.Write(s != null);
            if (s != null) m_writer.Write(s);
        }

        internal void Flush() => m_writer.Flush();
    }

    public class BinaryArchiveReader
    {
        readonly BinaryReader m_reader;

        internal BinaryArchiveReader(Stream stream) { m_reader = new BinaryReader(stream); }

        public ArchivableDictionary ReadDictionary()
        {
            var r = m_reader;
            int version = r.ReadInt32();
            var dictionary = new ArchivableDictionary(version, r.ReadBoolean() ? r.ReadString() : null);
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                string key = r.ReadString();
                switch (r.ReadByte())
                {
                    case 1: dictionary.Set(key, r.ReadInt32()); break;
                    case 2: dictionary.Set(key, r.ReadString()); break;
                    case 3: dictionary.Set(key, r.ReadBoolean()); break;
                    case 4: dictionary.Set(key, r.ReadDouble()); break;
                    default: dictionary.Set(key, (string)null); break;
                }
            }
            return dictionary;
        }

        internal Mesh ReadMesh()
        {
            var r = m_reader;
            var mesh = new Mesh();
            for (int n = r.ReadInt32(); n > 0; n--) mesh.Vertices.Add(new Point3f(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
            for (int n = r.ReadInt32(); n > 0; n--) mesh.Faces.AddFace(new MeshFace(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
            for (int n = r.ReadInt32(); n > 0; n--) mesh.Normals.Add(new Vector3f(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
            for (int n = r.ReadInt32(); n > 0; n--) mesh.VertexColors.Add(Color.FromArgb(r.ReadInt32()));
            ReadUserData(mesh.UserData);
            return mesh;
        }

        void ReadUserData(UserDataList list)
        {
            for (int n = m_reader.ReadInt32(); n > 0; n--)
            {
                var type = Type.GetType(m_reader.ReadString());
                var block = m_reader.ReadBytes(m_reader.ReadInt32());
                if (type == null || !typeof(UserData).IsAssignableFrom(type)) continue;
                var item = (UserData)Activator.CreateInstance(type, nonPublic: true);
                if (item.ReadFrom(new BinaryArchiveReader(new MemoryStream(block)))) list.Add(item);
            }
        }
    }
}
