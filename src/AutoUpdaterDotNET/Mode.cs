/*
 * Update modes serialized as XML digit strings, plus time units for remind-later delays.
 */
using System.Xml.Serialization;

namespace AutoUpdaterDotNET
{
    public enum Mode
    {
        [XmlEnum("0")]
        Normal,
        [XmlEnum("1")]
        Forced,
        [XmlEnum("2")]
        ForcedDownload
    }
    internal enum RemindLaterFormat
    {
        Minutes,
        Hours,
        Days
    }
}
