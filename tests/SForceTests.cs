using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // SForce.dll as its host calls it, against the partner-API stand-in in stubs/SForceAPI and its org.txt.
    public class SForceTests
    {
        private const string Alice = "alice@example.com";
        private const string Url = "https://acme.my.salesforce.com/services/Soap/u/20.0";
        private const string Since = "2026-01-01T00:00:00Z";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test's logs land in a folder of their
        /// own.
        /// </summary>
        private readonly string m_sFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        private SForce.SForce Host()
        {
            SForce.SForce sf = new SForce.SForce();
            sf.SetLogPaths(Path.Combine(m_sFolder, "sforce.log"), Path.Combine(m_sFolder, "sforce-error.log"));
            return sf;
        }

        private SForce.SForce Connect(string sUser = Alice, string sPassword = "alice-pw")
        {
            SForce.SForce sf = Host();
            Assert.True(sf.Connect(sUser, sPassword));
            return sf;
        }

        // Every page of the open conduit: each record's values by field name; a deleted record has its Id alone.
        private static List<Dictionary<string, string>> ReadAll(SForce.SForce sf, out int iPages)
        {
            string sFields;
            Assert.True(sf.GetFieldList(out sFields));
            // The field list is read as names joined by ", "; its first name must be Id, which the
            // checks on deleted records read.
            string[] saNames = sFields.Split(new[] { ", " }, StringSplitOptions.None);
            List<Dictionary<string, string>> records = new List<Dictionary<string, string>>();
            bool bMore = true;
            // iPages counts the calls to GetRecordsAsString, including the last one, which returns
            // false.
            for (iPages = 0; bMore; iPages++)
            {
                string sRecords;
                bMore = sf.GetRecordsAsString(out sRecords);
                foreach (string sLine in sRecords.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] saValues = sLine.Split('\t');
                    // A full line has one value more than there are names, and Zip stops at the
                    // shorter list, so that last value is dropped; a line with one value is a
                    // deleted record and pairs only with the first name.
                    Assert.True(saValues.Length == 1 || saValues.Length == saNames.Length + 1, sLine);
                    records.Add(saNames.Zip(saValues, (n, v) => new { n, v }).ToDictionary(p => p.n, p => p.v));
                }
            }
            return records;
        }

        private static List<Dictionary<string, string>> Open(SForce.SForce sf, char cType)
        {
            int iPages;
            Assert.True(sf.OpenConduit(cType));
            return ReadAll(sf, out iPages);
        }

        private static string[] Post(SForce.SForce sf, params string[] saLines)
        {
            string sIds;
            // The body ends with CRLF like a file of lines, and the counts are taken the same way
            // as in the example host.
            Assert.True(sf.UpdateData(string.Join("\r\n", saLines) + "\r\n",
                saLines.Count(l => l.StartsWith("Add")), saLines.Count(l => l.StartsWith("Update")), saLines.Count(l => l.StartsWith("Delete")), out sIds));
            // Each Add line gives back one line, "key\tId" or "key\tError" when it fails, in the
            // order posted.
            return sIds.Split(new[] { "\r\n" }, StringSplitOptions.None);
        }

        [Fact]
        public void ConnectsWithUrlAndReusesSession()
        {
            SForce.SForce sf = Connect(Alice + "\t" + Url);
            string sSession, sUrl;
            Assert.True(sf.GetSessionID(out sSession, out sUrl));
            Assert.Equal(Url, sUrl);
            Assert.NotEmpty(sSession);

            SForce.SForce reused = Host();
            Assert.True(reused.SessionConnect(sUrl, sSession));
            Assert.True(reused.IsUpdated("A", Since));
            // the owner filter takes the session's user
            Assert.Contains(Open(reused, 'A'), c => c["Id"] == "003000000000001");

            // An unknown conduit letter is expected to end up as a MALFORMED_QUERY fault in the
            // error log.
            reused.IsUpdated("X", Since);
            Assert.Contains("MALFORMED_QUERY", File.ReadAllText(Path.Combine(m_sFolder, "sforce-error.log")));
        }

        [Fact]
        public void UpdateDataAddsUpdatesAndDeletes()
        {
            SForce.SForce sf = Connect();
            string[] saIds = Post(sf,
                "Add\tContact\tk1\tLastName=Kept\tTitle=a\u0005b\u0006c\u0008d\tDescription=Old",
                "Add\tContact\tk2\tLastName=Gone",
                "Add\tContact\tk3\tLastName=Bad\tNoSuchField=1");
            Assert.Equal(3, saIds.Length);
            Assert.StartsWith("k1\t003", saIds[0]);
            Assert.StartsWith("k2\t003", saIds[1]);
            Assert.Equal("k3\tError", saIds[2]);
            string sKept = saIds[0].Split('\t')[1], sGone = saIds[1].Split('\t')[1];

            Post(sf, "Update\tContact\t" + sKept + "\tPhone=555-0199\tDescription=", "Delete\t" + sGone);

            List<Dictionary<string, string>> contacts = Open(sf, 'A');
            Dictionary<string, string> kept = contacts.Single(c => c["Id"] == sKept);
            Assert.Equal("a\u0005b\u0006c\u0008d", kept["Title"]);
            Assert.Equal("555-0199", kept["Phone"]);
            Assert.Equal("", kept["Description"]);
            Assert.DoesNotContain(contacts, c => c["Id"] == sGone || c["LastName"] == "Bad");
        }

        [Theory]
        [InlineData('A', "003000000000001")]
        [InlineData('C', "001000000000001")]
        [InlineData('D', "00U000000000001")]
        [InlineData('T', "00T000000000001")]
        [InlineData('O', "006000000000001")]
        [InlineData('M', "002000000000001")]
        public void ReadsEachConduit(char cType, string sStartingId)
        {
            // Each conduit letter is paired with the Id of one of Alice's records that it must
            // list.
            List<Dictionary<string, string>> records = Open(Connect(), cType);
            Assert.Contains(records, r => r["Id"] == sStartingId);
            // Bob's records are not Alice's
            Assert.DoesNotContain(records, r => r.ContainsKey("OwnerId") && r["OwnerId"] != "005000000000001");
            if (cType == 'D')
                Assert.True(records[0].ContainsKey("Location") && !records[0].ContainsKey("RecurrenceType"));
            if (cType == 'A')
                Assert.Equal("Acme", records.Single(r => r["Id"] == sStartingId)["Account.Name"]);
        }

        [Fact]
        public void ReadsAcrossPages()
        {
            SForce.SForce sf = Connect("bob@example.com", "bob-pw");
            string[] saIds = Post(sf, Enumerable.Range(0, 260).Select(i => "Add\tContact\tkey" + i + "\tLastName=Page" + i).ToArray());
            // The keys come back in the order posted, one line per Add.
            Assert.Equal(Enumerable.Range(0, 260).Select(i => "key" + i), saIds.Select(s => s.Split('\t')[0]));

            int iPages;
            Assert.True(sf.OpenConduit('A'));
            List<Dictionary<string, string>> records = ReadAll(sf, out iPages);
            Assert.Equal(2, iPages);
            // The 261 distinct Ids are the 260 just posted plus one more; Subset then checks that
            // every posted Id was read back.
            Assert.Equal(261, records.Select(r => r["Id"]).Distinct().Count());
            Assert.Subset(new HashSet<string>(records.Select(r => r["Id"])), new HashSet<string>(saIds.Select(s => s.Split('\t')[1])));
        }

        [Fact]
        public void OwnerFilterKeepsOpenTasksAndTeamAccounts()
        {
            SForce.SForce sf = Connect();
            // With filter 1 set, every task must have IsClosed "false" and the accounts shrink to
            // the single Id 001000000000002.
            Assert.True(sf.SetFilter(1));

            List<Dictionary<string, string>> tasks = Open(sf, 'T');
            Assert.Contains(tasks, t => t["Id"] == "00T000000000001");
            Assert.All(tasks, t => Assert.Equal("false", t["IsClosed"]));

            Assert.Equal(new[] { "001000000000002" }, Open(sf, 'C').Select(a => a["Id"]));
        }

        [Fact]
        public void OpensModifiedAndDeletedEvents()
        {
            SForce.SForce sf = Connect();
            string[] saIds = Post(sf, "Add\tEvent\te1\tSubject=Changed", "Add\tEvent\te2\tSubject=Deleted");
            string sChanged = saIds[0].Split('\t')[1], sDeleted = saIds[1].Split('\t')[1];

            string sTime;
            Assert.True(sf.GetServerTime(out sTime));
            Assert.False(sf.IsUpdated("D", sTime));
            System.Threading.Thread.Sleep(1000);    // the server time has whole seconds
            string sAdded = Post(sf, "Add\tEvent\te3\tSubject=Added", "Update\tEvent\t" + sChanged + "\tLocation=Office", "Delete\t" + sDeleted)[0].Split('\t')[1];
            // Several letters may be passed at once: "MD" is true because events changed, while
            // "M" alone is false.
            Assert.True(sf.IsUpdated("MD", sTime));
            Assert.False(sf.IsUpdated("M", sTime));

            int iPages;
            Assert.True(sf.OpenModified('D', sTime));
            List<Dictionary<string, string>> records = ReadAll(sf, out iPages);
            // The changed and added events come first, in the order they are stored, then the
            // deleted one, whose line carries its Id alone.
            Assert.Equal(new[] { sChanged, sAdded, sDeleted }, records.Select(r => r["Id"]));
            Assert.Equal("Office", records[0]["Location"]);
            Assert.Single(records[2]);
        }

        [Fact]
        public void GetsTextFieldsAndLogs()
        {
            SForce.SForce sf = Connect();
            string sFields;
            Assert.True(sf.GetFields('C', out sFields));
            // GetFields lists a conduit's text fields, each followed by a tab, including the last.
            Assert.Equal("Name\tPhone\tWebsite\tDescription\tBillingCity\t", sFields);
            Assert.True(sf.GetFields('A', out sFields));
            Assert.Equal("FirstName\tLastName\tTitle\tEmail\tPhone\tDescription\t", sFields);

            string sLog = File.ReadAllText(Path.Combine(m_sFolder, "sforce.log"));
            // The log is expected to record the connection and Alice's user Id.
            Assert.Contains("Connect() Connected", sLog);
            Assert.Contains("Connect() UserId = 005000000000001", sLog);
        }
    }
}
