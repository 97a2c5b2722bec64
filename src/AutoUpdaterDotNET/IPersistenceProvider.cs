/*
 * Contract for reading and storing a skipped version and a nullable remind-later time.
 */
using System;

namespace AutoUpdaterDotNET
{
    internal interface IPersistenceProvider
    {
        Version GetSkippedVersion();

        DateTime? GetRemindLater();

        void SetSkippedVersion(Version version);

        void SetRemindLater(DateTime? remindLaterAt);
    }
}
