using System;
using System.IO;
using System.Text;

namespace Alnotor
{
    /// <summary>
    /// Файл манифеста (.000) cab-файла Windows CE: id, папка, флаги и имя файла на устройстве
    /// </summary>
    internal class CabCEFile
    {
        public ushort Id;
        public ushort Directory;
        public ushort Unknown;
        public uint Flags;
        public string Name;

        public CabCEFile(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            Id = reader.ReadUInt16();
            Directory = reader.ReadUInt16();
            Unknown = reader.ReadUInt16();
            Flags = reader.ReadUInt32();
            ushort length = reader.ReadUInt16();
            Name = Encoding.ASCII.GetString(reader.ReadBytes(length)).TrimEnd('\0');
        }

        public byte[] Bytes
        {
            get
            {
                byte[] name = Encoding.ASCII.GetBytes(Name + "\0");
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Id);
                writer.Write(Directory);
                writer.Write(Unknown);
                writer.Write(Flags);
                writer.Write((ushort)name.Length);
                writer.Write(name);
                return stream.ToArray();
            }
        }

        public int Size
        {
            get { return Bytes.Length; }
        }
    }
}
