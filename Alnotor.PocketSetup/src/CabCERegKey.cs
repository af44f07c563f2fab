using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Alnotor
{
    /// <summary>
    /// Значение реестра манифеста (.000) cab-файла Windows CE: ветка, флаги типа и данные
    /// "имя\0значение". Data хранит одну пару имя - значение (string, int, string[] или byte[]).
    /// </summary>
    internal class CabCERegKey
    {
        private const uint TypeMask = 0x00010001;
        private const uint TypeString = 0x00000000;
        private const uint TypeBinary = 0x00000001;
        private const uint TypeMultiString = 0x00010000;
        private const uint TypeDword = 0x00010001;

        public ushort Id;
        public ushort Hive;
        public bool IsExpandVars;
        public Dictionary<string, object> Data;
        private uint flags;

        public CabCERegKey()
        {
        }

        public CabCERegKey(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            Id = reader.ReadUInt16();
            Hive = reader.ReadUInt16();
            IsExpandVars = reader.ReadUInt16() != 0;
            flags = reader.ReadUInt32();
            byte[] bytes = reader.ReadBytes(reader.ReadUInt16());

            int nameEnd = Array.IndexOf(bytes, (byte)0);
            if (nameEnd < 0)
                nameEnd = bytes.Length;
            string name = Encoding.ASCII.GetString(bytes, 0, nameEnd);
            byte[] valueBytes = bytes.Skip(nameEnd + 1).ToArray();
            object value;
            switch (flags & TypeMask)
            {
                case TypeDword:
                    value = BitConverter.ToInt32(valueBytes, 0);
                    break;
                case TypeBinary:
                    value = valueBytes;
                    break;
                case TypeMultiString:
                    value = Encoding.ASCII.GetString(valueBytes).TrimEnd('\0').Split('\0');
                    break;
                default:
                    value = Encoding.ASCII.GetString(valueBytes).TrimEnd('\0');
                    break;
            }
            Data = new Dictionary<string, object>();
            Data.Add(name, value);
        }

        public byte[] Bytes
        {
            get
            {
                KeyValuePair<string, object> pair = Data.First();
                List<byte> data = new List<byte>(Encoding.ASCII.GetBytes(pair.Key + "\0"));
                uint type;
                if (pair.Value is int)
                {
                    type = TypeDword;
                    data.AddRange(BitConverter.GetBytes((int)pair.Value));
                }
                else if (pair.Value is byte[])
                {
                    type = TypeBinary;
                    data.AddRange((byte[])pair.Value);
                }
                else if (pair.Value is string[])
                {
                    type = TypeMultiString;
                    data.AddRange(Encoding.ASCII.GetBytes(string.Join("\0", (string[])pair.Value) + "\0\0"));
                }
                else
                {
                    type = TypeString;
                    data.AddRange(Encoding.ASCII.GetBytes(Convert.ToString(pair.Value) + "\0"));
                }

                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Id);
                writer.Write(Hive);
                writer.Write((ushort)(IsExpandVars ? 1 : 0));
                writer.Write((flags & ~TypeMask) | type);
                writer.Write((ushort)data.Count);
                writer.Write(data.ToArray());
                return stream.ToArray();
            }
        }

        public int Size
        {
            get { return Bytes.Length; }
        }
    }
}
