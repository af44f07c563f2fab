using System;
using System.IO;
using System.Linq;

namespace Alnotor
{
    /// <summary>
    /// Ветка реестра манифеста (.000) cab-файла Windows CE: корень (1 - HKCR, 2 - HKCU, 3 - HKLM,
    /// 4 - HKU) и id строк пути, завершенные нулем
    /// </summary>
    internal class CabCERegHive
    {
        public ushort Id;
        public ushort Root;
        public ushort Unknown;
        public ushort[] Data;

        public CabCERegHive()
        {
        }

        public CabCERegHive(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            Id = reader.ReadUInt16();
            Root = reader.ReadUInt16();
            Unknown = reader.ReadUInt16();
            Data = CabCEReader.ReadUShorts(reader, reader.ReadUInt16());
        }

        public byte[] Bytes
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Id);
                writer.Write(Root);
                writer.Write(Unknown);
                CabCEReader.WriteUShorts(writer, Data);
                return stream.ToArray();
            }
        }

        public int Size
        {
            get { return Bytes.Length; }
        }

        /// <summary>
        /// Ветки равны, если совпадают корень и путь
        /// </summary>
        public override bool Equals(object obj)
        {
            CabCERegHive other = obj as CabCERegHive;
            return other != null && other.Root == Root && other.Data.SequenceEqual(Data);
        }

        public override int GetHashCode()
        {
            return Root;
        }
    }
}
