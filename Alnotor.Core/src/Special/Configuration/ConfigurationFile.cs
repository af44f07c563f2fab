/*
 * Loads an XML configuration file into named sections of case-insensitive key/value pairs and
 * writes them back. The constructor either builds an empty configuration root with an appSettings
 * element, or reads each child element of the existing configuration root into a section through
 * ParseSettingsSection. Callers read and change sections through the indexers, Join and
 * AddSection. Nothing reaches the XML tree until SaveDocument, which rewrites each section's
 * element from its dictionary via SyncSettingsSection and saves to the file name given at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace Special.Configuration
{
    public class ConfigurationFile
    {
        XmlDocument xmlDocument;
        string fileName;
        /// <summary>
        /// Keyed by section name with the default case-sensitive comparer, unlike the keys inside a
        /// section, so "AppSettings" does not find the appSettings section.
        /// </summary>
        Dictionary<string, ConfigurationSettingsSection> sections = new Dictionary<string, ConfigurationSettingsSection>();
        public ConfigurationFile(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException("fileName");
            xmlDocument = new XmlDocument();
            FileInfo fi = new FileInfo(fileName);
            // A missing file is not an error: the document is built in memory, and the file is
            // created only when SaveDocument writes it.
            if (!fi.Exists)
            {
                //Create empty XML config
                XmlElement el = xmlDocument.CreateElement("configuration");
                xmlDocument.AppendChild(el);
                XmlElement el2 = xmlDocument.CreateElement("appSettings");
                el.AppendChild(el2);
                // Registering the empty appSettings section here keeps AppSettings working for a
                // new file.
                AppSettingsSection ss = new AppSettingsSection();
                sections.Add(ss.Name, ss);
            }
            else
            {
                xmlDocument.Load(fileName);
                XmlNode config = xmlDocument["configuration"];
                if (config == null)
                    throw new ArgumentException("File does not contain <configuration> section.");
                ConfigurationSettingsSection ss;
                // Each child element becomes a section (comments and text are skipped); a repeated
                // element name makes sections.Add throw ArgumentException.
                foreach (XmlNode node in config.ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Element)
                        continue;
                    if (node.Name == "appSettings")
                        ss = new AppSettingsSection();
                    else
                        ss = new ConfigurationSettingsSection(node.Name);
                    sections.Add(ss.Name, ss);
                    ParseSettingsSection(ss, node);
                }
            }
            this.fileName = fileName;
        }

        public Dictionary<string, ConfigurationSettingsSection> Sections
        {
            get { return sections; }
        }

        /// <summary>
        /// The section of that name; a missing one reads as an empty section (not added), so its
        /// keys read as "".
        /// </summary>
        public ConfigurationSettingsSection this[string sectionName]
        {
            get
            {
                ConfigurationSettingsSection section;
                if (sections.TryGetValue(sectionName, out section))
                    return section;
                return new ConfigurationSettingsSection(sectionName);
            }
        }

        /// <summary>
        /// An unknown name adds the given instance itself, so later changes to it show up here. A
        /// known name copies each key into the existing section, overwriting equal keys (compared
        /// ignoring case) and keeping the others.
        /// </summary>
        public void Join(ConfigurationSettingsSection section)
        {
            if (!this.sections.ContainsKey(section.Name))
            {
                this.sections.Add(section.Name, section);
            }
            else
            {
                var sourceSection = this.sections[section.Name];
                foreach (var key in section.Keys)
                {
                    sourceSection[key] = section[key];
                }
            }
        }


        public AppSettingsSection AppSettings
        {
            get
            {
                // Throws KeyNotFoundException when a loaded file had no appSettings element.
                return sections["appSettings"] as AppSettingsSection;
            }
        }

        public string FileName
        {
            get { return fileName; }
        }

        /// <summary>
        /// Only children named add, in any case, are read, so comments and other elements are
        /// skipped. A repeated key keeps the last value: key="a" value="1" followed by key="A"
        /// value="2" leaves a = "2".
        /// </summary>
        void ParseSettingsSection(ConfigurationSettingsSection section, XmlNode settingsNode)
        {
            foreach (XmlNode node in settingsNode.ChildNodes)
            {
                if (node.Name.ToLower() == "add")
                {
                    XmlAttribute key = node.Attributes["key"];
                    XmlAttribute value = node.Attributes["value"];
                    if (key == null || value == null)
                        throw new XmlException("<add> tag should contain 'key' as 'value' attributes.");
                    section[key.Value] = value.Value;
                }
            }
        }

        void SyncSettingsSection(XmlNode settingsNode, ConfigurationSettingsSection section)
        {
            // RemoveAll drops the element's attributes as well as its children, so anything other
            // than add entries is lost on save. Entries are then written in the dictionary's
            // enumeration order.
            settingsNode.RemoveAll();
            foreach (var pair in section)
            {
                XmlNode newNode = settingsNode.OwnerDocument.CreateElement("add");
                XmlAttribute attr = settingsNode.OwnerDocument.CreateAttribute("key");
                XmlAttribute attr2 = settingsNode.OwnerDocument.CreateAttribute("value");
                attr.Value = pair.Key;
                attr2.Value = pair.Value;
                newNode.Attributes.Append(attr);
                newNode.Attributes.Append(attr2);
                settingsNode.AppendChild(newNode);
            }
        }

        public void SaveDocument()
        {
            SaveDocument(fileName);
        }

        void SaveDocument(string fileName)
        {
            var root = xmlDocument["configuration"];
            foreach (var section in this.Sections.Values)
            {
                // Picks the first child element of that name. A section added only in memory gets
                // a new element appended at the end of the root.
                var node = root[section.Name];
                if (node == null)
                {
                    node = xmlDocument.CreateElement(section.Name);
                    root.AppendChild(node);
                }
                SyncSettingsSection(node, section);
            }

            xmlDocument.Save(fileName);
        }

        internal void AddSection(ConfigurationSettingsSection section)
        {
            // Unlike Join, this replaces an existing section of the same name wholesale.
            sections[section.Name] = section;
        }

        public class ConfigurationSettingsSection 
            : Dictionary<string, string>
        {
            /// <summary>
            /// Keys compare ignoring case with the invariant culture, so "Timeout" and "TIMEOUT"
            /// are one key.
            /// </summary>
            public ConfigurationSettingsSection(string name) : base(StringComparer.InvariantCultureIgnoreCase)
            {
                this.Name = name;
            }

            public string Name { get; private set; }

            public new void Add(string key, string value)
            {
                base.Add(key, value);
            }

            /// <summary>
            /// This hides the base indexer only when called through this type; through a
            /// Dictionary&lt;string, string&gt; reference, a missing key still throws
            /// KeyNotFoundException.
            /// </summary>
            public new string this[string key] 
            {
                get
                {
                    if (!this.ContainsKey(key)) return "";
                    var s = base[key];
                    if (s == null) 
                        return "";
                    return s;
                }
                set
                {
                    base[key] = value;
                }
            }

            /// <summary>
            /// "true" (any case) reads as true, another value as false, a missing or empty key as
            /// defaultValue.
            /// </summary>
            public bool GetBoolean(string key, bool defaultValue = false)
            {
                string value = this[key];
                if (value == "")
                    return defaultValue;
                bool result;
                // Trim lets " True " parse as true; text such as "1" or "yes" gives false, not
                // defaultValue.
                if (bool.TryParse(value.Trim(), out result))
                    return result;
                return false;
            }

            /// <summary>
            /// Compares with ordinal ==, not the dictionary's comparer: for a stored key "Timeout",
            /// Contains("timeout") is false while ContainsKey("timeout") is true.
            /// </summary>
            public bool Contains(string key)
            {
                foreach (var k in this.Keys)
                {
                    if (k == key)
                        return true;
                }
                return false;
            }
        }

        public class AppSettingsSection : ConfigurationSettingsSection
        {
            internal AppSettingsSection() : base("appSettings")
            {
            }
        }
    }
}
