/*
 * Maps the appcast's item element onto objects through XmlSerializer, with element and attribute
 * names choosing each property and nested classes holding the checksum, the mandatory flag and the
 * prerequisites. AutoUpdater.CheckUpdate deserializes it and then fills InstalledVersion and
 * IsUpdateAvailable, which the XML never sets.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// The appcast's item: what the update is and where it is, read with XmlSerializer, and how
    /// it compares with the installed version.
    /// </summary>
    [XmlRoot("item")]
    public class UpdateInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Kept as text. CheckUpdate parses it with new Version, so a value like "1.2.3" works and
        /// a non-version string throws there.
        /// </summary>
        [XmlElement("version")]
        public string CurrentVersion { get; set; }

        [XmlElement("url")]
        public string DownloadURL { get; set; }

        [XmlElement("changelog")]
        public string ChangelogURL { get; set; }

        [XmlElement("args")]
        public string InstallerArgs { get; set; }

        [XmlElement("checksum")]
        public CheckSum CheckSum { get; set; }

        [XmlElement("mandatory")]
        public Mandatory Mandatory { get; set; }

        [XmlElement("prerequisites")]
        public Prerequisites Prerequisites { get; set; }

        /// <summary>
        /// Ignored by the serializer. CheckUpdate sets it from AutoUpdater.InstalledVersion, which
        /// falls back to the checked assembly's version.
        /// </summary>
        [XmlIgnore]
        public Version InstalledVersion { get; set; }

        [XmlIgnore]
        public bool IsUpdateAvailable { get; set; }
    }

    public class CheckSum
    {
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// A name that HashAlgorithm.Create knows; MD5 when empty.
        /// </summary>
        [XmlAttribute("algorithm")]
        public string HashingAlgorithm { get; set; }
    }

    public class Mandatory
    {
        /// <summary>
        /// The element text must be an XML boolean such as true or false. When the mandatory
        /// element is absent, CheckUpdate treats the update as not mandatory with Mode.Normal.
        /// </summary>
        [XmlText]
        public bool Value { get; set; }

        [XmlAttribute("mode")]
        public Mode UpdateMode { get; set; }
    }

    public class Prerequisites
    {
        [XmlElement("dotNetFramework")]
        public DotNetFramework DotNetFramework { get; set; }

        /// <summary>
        /// The other elements under prerequisites, which this version can't check.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] UnknownElements { get; set; }

        [XmlIgnore]
        public string UnknownPrerequisites
        {
            // Null when no unknown element was read. Two unknown elements named a and b give "a,
            // b".
            get { return UnknownElements == null ? null : string.Join(", ", UnknownElements.Select(element => element.Name)); }
        }
    }

    public class DotNetFramework
    {
        [XmlElement("requiredRelease")]
        public string RequiredRelease { get; set; }

        [XmlElement("requiredAppName")]
        public string RequiredAppName { get; set; }

        [XmlElement("downloadAppName")]
        public string DownloadAppName { get; set; }

        [XmlElement("downloadAppUrl")]
        public string DownloadAppUrl { get; set; }
    }
}
