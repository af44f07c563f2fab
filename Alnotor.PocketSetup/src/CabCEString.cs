using System;
using System.IO;
using System.Text;

namespace Alnotor
{
    /// <summary>
    /// Строка манифеста (.000) cab-файла Windows CE: id, длина, текст ASCII с завершающим нулем
    /// </summary>
    internal class CabCEString
    {
        public ushort Id;
        public string Data;

        public CabCEString()
        {
        }

        public CabCEString(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            Id = reader.ReadUInt16();
            ushort length = reader.ReadUInt16();
            Data = Encoding.ASCII.GetString(reader.ReadBytes(length)).TrimEnd('\0');
        }

        public byte[] Bytes
        {
            get
            {
                byte[] text = Encoding.ASCII.GetBytes(Data + "\0");
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Id);
                writer.Write((ushort)text.Length);
                writer.Write(text);
                return stream.ToArray();
            }
        }

        public int Size
        {
            get { return Bytes.Length; }
        }
    }
}
