using System;
using System.IO;

namespace Alnotor
{
    /// <summary>
    /// Чтение и запись списков ushort, которыми записи манифеста (.000) ссылаются на строки
    /// </summary>
    internal static class CabCEReader
    {
        public static ushort[] ReadUShorts(BinaryReader reader, int byteLength)
        {
            ushort[] data = new ushort[byteLength / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = reader.ReadUInt16();
            return data;
        }

        public static void WriteUShorts(BinaryWriter writer, ushort[] data)
        {
            writer.Write((ushort)(data.Length * 2));
            foreach (ushort value in data)
                writer.Write(value);
        }
    }
}
