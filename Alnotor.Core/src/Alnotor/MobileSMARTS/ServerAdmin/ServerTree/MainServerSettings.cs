using System;
using System.IO;
using System.Xml.Serialization;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>
    /// Settings of the local Mobile SMARTS server (the Windows service hosting the manager service):
    /// the port of its manager service on this computer. Kept as MainServerSettings.xml in the
    /// platform's data folder.
    /// </summary>
    public class MainServerSettings
    {
        public const string FileName = "MainServerSettings.xml";
        public const ushort DefaultPort = 10500;

        static readonly XmlSerializer serializer = new XmlSerializer(typeof(MainServerSettings));
        static MainServerSettings _current;

        /// <summary>The port the manager service (ManagerService.asmx) listens on.</summary>
        public ushort Port { get; set; } = DefaultPort;

        /// <summary>The address of the manager service the admin talks to.</summary>
        [XmlIgnore]
        public string ManagerServiceAddress
        {
            get { return "127.0.0.1:" + Port; }
        }

        static string FilePath
        {
            get { return Path.Combine(FolderInfo.GetPlatformDataDir(), FileName); }
        }

        /// <summary>The settings as saved (defaults when nothing is saved yet), read on first use.</summary>
        public static MainServerSettings Current
        {
            get
            {
                if (_current == null)
                {
                    if (File.Exists(FilePath))
                    {
                        using (var stream = File.OpenRead(FilePath))
                            _current = (MainServerSettings)serializer.Deserialize(stream);
                    }
                    else
                    {
                        _current = new MainServerSettings();
                    }
                }
                return _current;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var stream = File.Create(FilePath))
                serializer.Serialize(stream, this);
        }
    }
}
