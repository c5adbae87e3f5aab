using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using PelroTo.Vss.Common.Encryption;
using PelroTo.Vss.Common.Storage;
using PelroTo.Vss.Common.Tracing;
using PelroTo.Vss.Core.Provider;
using Xunit;

namespace PelroToVss.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void TraceWriterPutsItsTextInTheEventLogAsGiven()
        {
            // Mono keeps the event log in a folder only when told which.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "pelroto-eventlog"));
            // A fresh marker picks out this run's entries, since the folder keeps those of earlier
            // runs.
            var marker = Guid.NewGuid().ToString("N");

            // The argument contains "{0}", and the warning must show it verbatim, so the argument
            // is inserted as text rather than formatted again.
            TraceWriter.TraceUpgradeDuplicateCluster("c{0}" + marker);
            TraceWriter.TraceUnexpectedException("failed " + marker, new InvalidOperationException("boom"));

            var entries = new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Message.Contains(marker)).ToList();
            Assert.Contains(entries, e => e.EntryType == EventLogEntryType.Warning && e.Source == "PelroToVSS" &&
                e.Message.StartsWith("Cluster [c{0}" + marker + "] was not placed"));
            // An error entry is the message, then ": ", then the exception's message, then
            // "\nDetails:\n".
            Assert.Contains(entries, e => e.EntryType == EventLogEntryType.Error && e.Message.StartsWith("failed " + marker + ": boom\nDetails:\n"));
        }

        [Fact]
        public void StringPaddingRules()
        {
            // A whitespace-only string is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => " ".ToSecureString());
            // PadString fills with the given character up to the total length and leaves a longer
            // string unchanged.
            Assert.Equal("ab**", "ab".PadString(4, '*'));
            Assert.Equal("abcd", "abcd".PadString(2, '*'));
            // PadStringBuggy gives "ab" to width 4 as five characters, "ab***". It also appends
            // one "*" to "abcd" even though "abcd" is already longer than 2.
            Assert.Equal("ab***", "ab".PadStringBuggy(4, '*'));
            Assert.Equal("abcd*", "abcd".PadStringBuggy(2, '*'));
            // RemovePadding strips the trailing padding characters.
            Assert.Equal("ab", "ab**".RemovePadding('*'));
            // The SecureString overloads give the same results as the string ones.
            Assert.Equal("ab**", "ab".ToSecureString().PadString(4, '*').ToUnsecureString());
            Assert.Equal("ab***", "ab".ToSecureString().PadStringBuggy(4, '*').ToUnsecureString());
            Assert.Equal("ab", "ab**".ToSecureString().RemovePadding('*').ToUnsecureString());
        }

        [Fact]
        public void SecureStringsCompareAndCopyByContent()
        {
            Assert.True("secret".ToSecureString().SecureEquals("secret".ToSecureString()));
            // Comparison is by content and case-sensitive, and strings of different lengths
            // compare unequal.
            Assert.False("secret".ToSecureString().SecureEquals("secreT".ToSecureString()));
            Assert.False("secret".ToSecureString().SecureEquals("secrets".ToSecureString()));

            var target = new SecureString();
            target.AppendChar('x');
            "secret".ToSecureString().SecureCopyTo(target);
            Assert.Equal("secret", target.ToUnsecureString());
            // A SecureString made by ToSecureString is refused as a copy target, while the fresh
            // one above was accepted.
            Assert.Throws<InvalidOperationException>(() => "secret".ToSecureString().SecureCopyTo("readonly".ToSecureString()));
        }

        [Fact]
        public void WorldWideNameParsesPrintsAndCompares()
        {
            // Parse accepts single-digit groups and uppercase hex. ToString prints every byte as
            // two lowercase digits.
            var wwn = WorldWideName.Parse("50:1:43:80:12:34:56:AB");

            Assert.Equal("50:01:43:80:12:34:56:ab", wwn.ToString());
            Assert.Equal(new WorldWideName(new byte[] { 0x50, 1, 0x43, 0x80, 0x12, 0x34, 0x56, 0xab }), wwn);
            Assert.NotEqual(WorldWideName.Parse("50:01:43:80:12:34:56:ac"), wwn);
            // A name is exactly eight bytes. Seven groups, a group above 0xFF, or a seven-byte
            // array each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => WorldWideName.Parse("50:01:43:80:12:34:56"));
            Assert.Throws<ArgumentException>(() => WorldWideName.Parse("50:01:43:80:12:34:56:100"));
            Assert.Throws<ArgumentException>(() => new WorldWideName(new byte[7]));
        }

        [Fact]
        public void PortalIdentifiers()
        {
            // Both portals are built with a null cluster, which the identifiers do not need.
            var fibreChannel = new FibreChannelPortal(null, WorldWideName.Parse("20:00:00:25:b5:00:00:01"),
                WorldWideName.Parse("21:00:00:25:b5:00:00:02"), PortalState.Online);
            var iscsi = new IscsiPortal(null, IPAddress.Parse("10.1.2.3"), 3260);

            // A Fibre Channel identifier is the node WWN followed by the port WWN, joined with
            // ':'. An iSCSI identifier is the address alone, without port 3260.
            Assert.Equal("20:00:00:25:b5:00:00:01:21:00:00:25:b5:00:00:02", fibreChannel.Identifier);
            Assert.Equal("10.1.2.3", iscsi.Identifier);
            // An IscsiPortal built without a state reports Online.
            Assert.Equal(PortalState.Online, iscsi.State);
        }

        [Fact]
        public void ToShortStringKeepsTheLastEightDigits()
        {
            // Keeps the last eight hex digits of the GUID's digit string.
            Assert.Equal("9abcdef0", new Guid("12345678-1234-1234-1234-12349abcdef0").ToShortString());
        }
    }
}
