/*
 * Holds the description of one base: alias, name template, folder, server and database, handling
 * name, version text and version bounds, plus a list of alternative Base entries. Copy builds a
 * new Base from the descriptive and version fields, and the copy starts with its own empty
 * Alternatives list.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.MobileSMARTS.Desktop
{
    class Base
    {
        public string Alias
        {
            get;set;
        }

        public string NameTemplate
        {
            get;set;
        }

        public Version ConfMinVersion
        {
            get; set;
        }

        public Version ConfMaxVersion
        {
            get; set;
        }

        public String FolderName
        {
            get;set;
        }

        public string Server
        {
            get;set;
        }

        public string Database
        {
            get;set;
        }

        public string HandlingName
        {
            get; set;
        }

        public string Version
        {
            get;set;
        }

        public string Description
        {
            get;set;
        }

        public Version MinVersion
        {
            get; set;
        }

        public Version MaxVersion
        {
            get; set;
        }


        /// <summary>
        /// Created with the object and exposed read-only, so callers add or remove alternatives in
        /// place rather than replacing the list.
        /// </summary>
        private List<Base> alternatives = new List<Base>();
        public List<Base> Alternatives { get { return alternatives; } }


        public bool AutoBase { get; set; }

        public bool ShowVersionAsString { get; set; }


        /// <summary>
        /// Server, Database, ConfMinVersion, ConfMaxVersion and AutoBase are not assigned here and
        /// keep their defaults in the copy; the Version objects are shared, which is harmless
        /// because System.Version is immutable.
        /// </summary>
        public Base Copy()
        {
            return new Base()
            {
                Alias = this.Alias,
                Description = this.Description,
                NameTemplate = this.NameTemplate,
                FolderName = this.FolderName,
                HandlingName = this.HandlingName,
                MaxVersion = this.MaxVersion,
                MinVersion = this.MinVersion,
                Version = this.Version,
                ShowVersionAsString = this.ShowVersionAsString,
            };
        }

    }
}
