using System;
using System.IO;

namespace Alnotor
{
    /// <summary>
    /// Папка манифеста (.000) cab-файла Windows CE: id и список id строк пути, завершенный нулем
    /// </summary>
    internal class CabCEDirectory
    {
        public ushort Id;
        public ushort[] Data;

        public CabCEDirectory(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            Id = reader.ReadUInt16();
            Data = CabCEReader.ReadUShorts(reader, reader.ReadUInt16());
        }

        public byte[] Bytes
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Id);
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
