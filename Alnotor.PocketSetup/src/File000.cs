/*
 * Reads and writes a binary setup description made of a fixed 100-byte header, the ASCII
 * application and provider names, and six tables: strings, directories, files, registry hives,
 * registry keys and links. The path constructor unmarshals the header, then seeks to each table's
 * offset and lets each entry type parse itself from the shared stream. The other constructor
 * starts empty; callers fill the lists directly or through AddString and AddKey, which share
 * string ids between hives and the string table. GetBytes packs all sections back to back in that
 * fixed order, fills the header's counts, offsets and lengths, and writes the header last; Save
 * writes that buffer to disk.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Alnotor
{
    internal class File000
    {
        /// <summary>
        /// Name bytes are kept exactly as given or read, with no terminator added and no padding,
        /// and are written verbatim by GetBytes.
        /// </summary>
        private byte[] _bBuffer, _bAppName, _bProvider;
        private HEADERDATA _header;

        public List<CabCEString> Strings;
        public List<CabCEDirectory> Dirs;
        public List<CabCEFile> Files;
        public List<CabCERegHive> Hives;
        public List<CabCERegKey> Keys;
        public List<CabCELink> Links;

        public string AppName
        {
            // Trim removes NUL characters at both ends, so a name stored with a terminator comes
            // back without it.
            get { return Encoding.ASCII.GetString(_bAppName).Trim('\0'); }
        }

        public string Provider
        {
            get { return Encoding.ASCII.GetString(_bProvider).Trim('\0'); }
        }

        public HEADERDATA Header
        {
            get { return _header; }
        }

        /// <summary>
        /// Characters outside ASCII are encoded as '?'. The header starts zeroed; GetBytes later
        /// fills only its counts, offsets and lengths.
        /// </summary>
        public File000(string strAppName, string strProvider)
        {
            _bAppName = Encoding.ASCII.GetBytes(strAppName);
            _bProvider = Encoding.ASCII.GetBytes(strProvider);
            _header = new HEADERDATA();

            Strings = new List<CabCEString>();
            Dirs = new List<CabCEDirectory>();
            Files = new List<CabCEFile>();
            Hives = new List<CabCERegHive>();
            Keys = new List<CabCERegKey>();
            Links = new List<CabCELink>();
        }

        /// <summary>
        /// The header must be read first, because every other reader seeks to an offset taken from
        /// it. Each reader seeks on its own, so the rest do not depend on the stream position left
        /// by the previous one. Exceptions reach the caller after the finally block closes the
        /// stream.
        /// </summary>
        public File000(string strFileName)
        {
            // The stream is closed also when a reader throws, so the file is not left locked.
            _stream = File.OpenRead(strFileName);
            try
            {
                _ReadHeader();
                _ReadStrings();
                _ReadDirs();
                _ReadFiles();
                _ReadRegHives();
                _ReadRegKeys();
                _ReadLinks();
            }
            finally
            {
                _stream.Close();
                _stream.Dispose();
            }
        }

        /// <summary>
        /// GetBytes runs before the file is opened, so a layout failure leaves no file behind.
        /// FileMode.Create truncates an existing file. Any exception is logged and turned into
        /// false.
        /// </summary>
        public bool Save(string strFileName)
        {
            try
            {
                byte[] bBuffer = GetBytes();

                using (BinaryWriter bw = new BinaryWriter(File.Open(strFileName, FileMode.Create, FileAccess.Write, FileShare.Read)))
                    bw.Write(bBuffer);

                return true;
            }
            catch (Exception ex)
            {
                Log.Write("File000.Save " + strFileName, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the id of an existing entry whose text is exactly equal. Otherwise the new id is
        /// the largest id in use plus one, so the first string gets 1, and ids {1, 3} give 4. The
        /// ushort increment wraps 65535 to 0.
        /// </summary>
        public ushort AddString(string str)
        {
            ushort nID = 0;

            foreach (CabCEString ceString in Strings)
            {
                if (ceString.Data == str)
                    return ceString.Id;

                if (ceString.Id > nID)
                    nID = ceString.Id;
            }

            nID++;

            CabCEString newString = new CabCEString();
            newString.Id = nID;
            newString.Data = str;
            Strings.Add(newString);

            return nID;
        }

        /// <summary>
        /// The new id is computed first, as the largest hive id plus one. For
        /// "HKEY_LOCAL_MACHINE\Software\App", Root is 3 and Data is [id of "Software", id of "App",
        /// 0]. An unrecognised first segment returns 0xFFFF before any string is added.
        /// </summary>
        public ushort AddRegistryHive(string strPath)
        {
            ushort nID = 0;

            foreach (CabCERegHive hive in Hives)
            {
                if (hive.Id > nID)
                    nID = hive.Id;
            }

            nID++;

            CabCERegHive newHive = new CabCERegHive();
            newHive.Id = nID;

            // The root names are matched case-sensitively. A trailing backslash yields an empty
            // last segment, which is still added as a string.
            string[] strParts = strPath.Split('\\');

            switch (strParts[0])
            {
                case "HKEY_CLASSES_ROOT":
                    newHive.Root = 1;
                    break;
                case "HKEY_CURRENT_USER":
                    newHive.Root = 2;
                    break;
                case "HKEY_LOCAL_MACHINE":
                    newHive.Root = 3;
                    break;
                case "HKEY_USERS":
                    newHive.Root = 4;
                    break;
                default:
                    return 0xFFFF;
            }

            List<ushort> listData = new List<ushort>();

            for (int i = 1; i < strParts.Length; i++)
            {
                ushort nString = AddString(strParts[i]);
                listData.Add(nString);
            }

            // A trailing 0 ends the list of string ids; string ids start at 1, so 0 never collides
            // with a real one.
            listData.Add(0);
            newHive.Data = listData.ToArray();

            // A hive that compares equal under CabCERegHive.Equals is reused, so repeated keys
            // under one path share it. Strings added above stay in Strings either way.
            foreach (CabCERegHive hive in Hives)
            {
                if (hive.Equals(newHive))
                    return hive.Id;
            }

            Hives.Add(newHive);

            return newHive.Id;
        }

        /// <summary>
        /// Each call appends a new key holding a single value name/value pair, with no check for
        /// duplicates. Its id is the largest key id plus one. Dictionary.Add throws if strValue is
        /// null.
        /// </summary>
        private ushort AddRegistryKey(ushort nHive, string strValue, object objValue)
        {
            Dictionary<string, object> hashData = new Dictionary<string, object>();
            hashData.Add(strValue, objValue);

            ushort nID = 0;

            foreach (CabCERegKey key in Keys)
            {
                if (key.Id > nID)
                    nID = key.Id;
            }

            nID++;

            CabCERegKey newKey = new CabCERegKey();
            newKey.Id = nID;
            newKey.Hive = nHive;
            newKey.IsExpandVars = false;
            newKey.Data = hashData;
            Keys.Add(newKey);

            return newKey.Id;
        }

        /// <summary>
        /// Returns false when the path's root is not one of the four recognised names; in that case
        /// no string, hive or key is added.
        /// </summary>
        public bool AddKey(string strPath, string strValue, object objValue)
        {
            ushort nHive = AddRegistryHive(strPath);

            if (nHive == 0xFFFF)
                return false;

            if (AddRegistryKey(nHive, strValue, objValue) == 0xFFFF)
                return false;

            return true;
        }

        /// <summary>
        /// Matches the marshaled size of HEADERDATA: 6 uints (24), 3 longs (24), 6 ushorts (12), 6
        /// uints (24), 6 ushorts (12) and 1 uint (4) give 100.
        /// </summary>
        private int _nHeaderSize = 100;
        /// <summary>
        /// Works in two passes: first it sums each entry's Size to set every table's offset, then
        /// it copies each entry's Bytes in the same order. Each entry's Bytes length must equal its
        /// Size, or the copy overruns or leaves gaps. For example, names "App" and "Co" give
        /// offAppName 100, offProvider 103 and offStrings 105. The layout is stored in _header, so
        /// Header reflects the last call.
        /// </summary>
        public byte[] GetBytes()
        {
            int nSize = _nHeaderSize;

            _header.cbAppName = (ushort)_bAppName.Length;
            // The name offsets and lengths are ushort, unlike the table offsets, which are uint.
            _header.offAppName = (ushort)nSize;
            nSize += _bAppName.Length;

            _header.cbProvider = (ushort)_bProvider.Length;
            _header.offProvider = (ushort)nSize;
            nSize += _bProvider.Length;

            // Counts are cast without a range check, so a table with more than 65535 entries
            // wraps its count.
            _header.cStrings = (ushort)Strings.Count;
            _header.offStrings = (uint)nSize;

            foreach (CabCEString ceString in Strings)
                nSize += ceString.Size;

            _header.cDirs = (ushort)Dirs.Count;
            _header.offDirs = (uint)nSize;

            foreach (CabCEDirectory ceDir in Dirs)
                nSize += ceDir.Size;

            _header.cFiles = (ushort)Files.Count;
            _header.offFiles = (uint)nSize;

            foreach (CabCEFile ceMyFile in Files)
                nSize += ceMyFile.Size;

            _header.cRegHives = (ushort)Hives.Count;
            _header.offRegHives = (uint)nSize;

            foreach (CabCERegHive ceHive in Hives)
                nSize += ceHive.Size;

            _header.cRegKeys = (ushort)Keys.Count;
            _header.offRegKeys = (uint)nSize;

            foreach (CabCERegKey ceKey in Keys)
                nSize += ceKey.Size;

            _header.cLinks = (ushort)Links.Count;
            _header.offLinks = (uint)nSize;

            foreach (CabCELink ceLink in Links)
                nSize += ceLink.Size;

            // cbLength is the total file size, header included.
            _header.cbLength = (uint)nSize;

            byte[] bBuffer = new byte[nSize];

            // Copying starts after the header area, which stays zero until the header is
            // serialized at the end.
            int nIndex = _nHeaderSize;

            Array.Copy(_bAppName, 0, bBuffer, nIndex, _bAppName.Length);
            nIndex += _bAppName.Length;

            Array.Copy(_bProvider, 0, bBuffer, nIndex, _bProvider.Length);
            nIndex += _bProvider.Length;

            byte[] bInfo;

            foreach (CabCEString ceString in Strings)
            {
                bInfo = ceString.Bytes;
                Array.Copy(bInfo, 0, bBuffer, nIndex, bInfo.Length);
                nIndex += bInfo.Length;
            }

            foreach (CabCEDirectory ceDir in Dirs)
            {
                bInfo = ceDir.Bytes;
                Array.Copy(bInfo, 0, bBuffer, nIndex, bInfo.Length);
                nIndex += bInfo.Length;
            }

            foreach (CabCEFile ceMyFile in Files)
            {
                bInfo = ceMyFile.Bytes;
                Array.Copy(bInfo, 0, bBuffer, nIndex, bInfo.Length);
                nIndex += bInfo.Length;
            }

            foreach (CabCERegHive ceHive in Hives)
            {
                bInfo = ceHive.Bytes;
                Array.Copy(bInfo, 0, bBuffer, nIndex, bInfo.Length);
                nIndex += bInfo.Length;
            }

            foreach (CabCERegKey ceKey in Keys)
            {
                bInfo = ceKey.Bytes;
                Array.Copy(bInfo, 0, bBuffer, nIndex, bInfo.Length);
                nIndex += bInfo.Length;
            }

            foreach (CabCELink ceLink in Links)
            {
                bInfo = ceLink.Bytes;
                Array.Copy(bInfo, 0, bBuffer, nIndex, bInfo.Length);
                nIndex += bInfo.Length;
            }

            // The header is written last, because its offsets are known only after layout.
            // Marshaling through unmanaged memory yields the sequential, Pack = 4 byte layout,
            // which is then copied over the first 100 bytes.
            bInfo = new byte[_nHeaderSize];
            IntPtr intPtr = Marshal.AllocHGlobal(_nHeaderSize);
            Marshal.StructureToPtr(_header, intPtr, true);
            Marshal.Copy(intPtr, bInfo, 0, _nHeaderSize);
            Marshal.FreeHGlobal(intPtr);
            Array.Copy(bInfo, 0, bBuffer, 0, bInfo.Length);

            return bBuffer;
        }

        private Stream _stream;
        /// <summary>
        /// The names are read from their own offsets and lengths rather than assumed to follow the
        /// header, so the stream must support Seek.
        /// </summary>
        private bool _ReadHeader()
        {
            byte[] bBuffer = new byte[_nHeaderSize];
            _stream.Read(bBuffer, 0, bBuffer.Length);
            int nIndex = 0;
            _header = GetHeader(bBuffer, ref nIndex);

            _bAppName = new byte[_header.cbAppName];
            _stream.Seek(_header.offAppName, SeekOrigin.Begin);
            _stream.Read(_bAppName, 0, _bAppName.Length);

            _bProvider = new byte[_header.cbProvider];
            _stream.Seek(_header.offProvider, SeekOrigin.Begin);
            _stream.Read(_bProvider, 0, _bProvider.Length);

            return true;
        }

        /// <summary>
        /// Each table reader replaces its list and seeks to the table's offset; entries are parsed
        /// one after another, so the table must be contiguous. A count of 0 leaves the list empty.
        /// </summary>
        private bool _ReadStrings()
        {
            Strings = new List<CabCEString>();
            _stream.Seek(_header.offStrings, SeekOrigin.Begin);
            for (int i = 0; i < _header.cStrings; i++)
            {
                CabCEString objString = new CabCEString(_stream);
                Strings.Add(objString);
            }

            return true;
        }

        private bool _ReadDirs()
        {
            Dirs = new List<CabCEDirectory>();
            _stream.Seek(_header.offDirs, SeekOrigin.Begin);
            for (int i = 0; i < _header.cDirs; i++)
            {
                CabCEDirectory objDirectory = new CabCEDirectory(_stream);
                Dirs.Add(objDirectory);
            }

            return true;
        }

        private bool _ReadFiles()
        {
            Files = new List<CabCEFile>();
            _stream.Seek(_header.offFiles, SeekOrigin.Begin);
            for (int i = 0; i < _header.cFiles; i++)
            {
                CabCEFile objFile = new CabCEFile(_stream);
                Files.Add(objFile);
            }

            return true;
        }

        private bool _ReadRegHives()
        {
            Hives = new List<CabCERegHive>();
            _stream.Seek(_header.offRegHives, SeekOrigin.Begin);
            for (int i = 0; i < _header.cRegHives; i++)
            {
                CabCERegHive objRegHive = new CabCERegHive(_stream);
                Hives.Add(objRegHive);
            }

            return true;
        }

        private bool _ReadRegKeys()
        {
            Keys = new List<CabCERegKey>();
            _stream.Seek(_header.offRegKeys, SeekOrigin.Begin);
            for (int i = 0; i < _header.cRegKeys; i++)
            {
                CabCERegKey objRegKey = new CabCERegKey(_stream);
                Keys.Add(objRegKey);
            }

            return true;
        }

        private bool _ReadLinks()
        {
            Links = new List<CabCELink>();
            _stream.Seek(_header.offLinks, SeekOrigin.Begin);
            for (int i = 0; i < _header.cLinks; i++)
            {
                CabCELink objLink = new CabCELink(_stream);
                Links.Add(objLink);
            }

            return true;
        }

        /// <summary>
        /// Copies _nHeaderSize bytes starting at nIndex and advances nIndex past them; bBuffer must
        /// hold at least nIndex + 100 bytes, or Marshal.Copy throws.
        /// </summary>
        private HEADERDATA GetHeader(byte[] bBuffer, ref int nIndex)
        {
            int nSize = _nHeaderSize;
            IntPtr intPtr = Marshal.AllocHGlobal(nSize);
            Marshal.Copy(bBuffer, nIndex, intPtr, nSize);
            HEADERDATA hdrData = (HEADERDATA)Marshal.PtrToStructure(intPtr, typeof(HEADERDATA));
            Marshal.FreeHGlobal(intPtr);
            nIndex += nSize;

            return hdrData;
        }

        /// <summary>
        /// Field order is byte order in the file: the counts start at offset 48, the table offsets
        /// at 60, the name offsets and lengths at 84, and reserved4 at 96. Multi-byte values use
        /// the machine's native byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct HEADERDATA
        {
            public uint signature;
            public uint reserved1;
            public uint cbLength;
            public uint reserved2;
            public uint reserved3;
            public uint targetArch;
            public long minversion;
            public long maxversion;
            public long buildversion;
            public ushort cStrings;
            public ushort cDirs;
            public ushort cFiles;
            public ushort cRegHives;
            public ushort cRegKeys;
            public ushort cLinks;
            public uint offStrings;
            public uint offDirs;
            public uint offFiles;
            public uint offRegHives;
            public uint offRegKeys;
            public uint offLinks;
            public ushort offAppName;
            public ushort cbAppName;
            public ushort offProvider;
            public ushort cbProvider;
            /// <summary>
            /// GetBytes does not set these two fields, so they keep whatever was read from the file
            /// or stay zero.
            /// </summary>
            public ushort offUnsupported;
            public ushort cbUnsupported;
            public uint reserved4;
        }
    }
}
