/*
 * Stores the skipped version and the remind-later time as one JSON object in the file named at
 * construction. Every call reads the whole file anew and keeps nothing in memory; a setter reads
 * both values, changes one and rewrites the file, so the other value survives.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// Keeps the skipped version and the remind-later time as JSON in one file.
    /// </summary>
    internal class JsonFilePersistenceProvider : IPersistenceProvider
    {
        [DataContract]
        private class PersistedValues
        {
            [DataMember]
            public string SkippedVersion { get; set; }

            [DataMember]
            public DateTime? RemindLaterAt { get; set; }
        }

        private readonly string fileName;

        public JsonFilePersistenceProvider(string fileName)
        {
            this.fileName = fileName;
        }

        public Version GetSkippedVersion()
        {
            string version = read().SkippedVersion;
            // An empty or missing string gives null, so the comparison in AutoUpdater treats no
            // version as skipped; a malformed string makes new Version throw.
            return string.IsNullOrEmpty(version) ? null : new Version(version);
        }

        public DateTime? GetRemindLater()
        {
            return read().RemindLaterAt;
        }

        public void SetSkippedVersion(Version version)
        {
            PersistedValues values = read();
            values.SkippedVersion = version?.ToString();
            write(values);
        }

        public void SetRemindLater(DateTime? remindLaterAt)
        {
            PersistedValues values = read();
            values.RemindLaterAt = remindLaterAt;
            write(values);
        }

        private PersistedValues read()
        {
            // With no file yet, both properties are null, so the getters return null rather than
            // throw.
            if (!File.Exists(fileName))
                return new PersistedValues();
            using (FileStream stream = File.OpenRead(fileName))
                return (PersistedValues)new DataContractJsonSerializer(typeof(PersistedValues)).ReadObject(stream);
        }

        private void write(PersistedValues values)
        {
            // File.Create truncates an existing file, so each write replaces the whole object
            // rather than appending to it.
            using (FileStream stream = File.Create(fileName))
                new DataContractJsonSerializer(typeof(PersistedValues)).WriteObject(stream, values);
        }
    }
}
