using System;
using System.IO;

namespace Alnotor
{
    /// <summary>
    /// Ярлык манифеста (.000) cab-файла Windows CE: id, базовая папка, цель, тип и id строк пути
    /// </summary>
    internal class CabCELink
    {
        public ushort Id;
        public ushort Unknown;
        public ushort BaseDirectory;
        public ushort Target;
        public ushort Type;
        public ushort[] Data;

        public CabCELink(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            Id = reader.ReadUInt16();
            Unknown = reader.ReadUInt16();
            BaseDirectory = reader.ReadUInt16();
            Target = reader.ReadUInt16();
            Type = reader.ReadUInt16();
            Data = CabCEReader.ReadUShorts(reader, reader.ReadUInt16());
        }

        public byte[] Bytes
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Id);
                writer.Write(Unknown);
                writer.Write(BaseDirectory);
                writer.Write(Target);
                writer.Write(Type);
                CabCEReader.WriteUShorts(writer, Data);
                return stream.ToArray();
            }
        }

        public int Size
        {
            get { return Bytes.Length; }
        }
    }
}
