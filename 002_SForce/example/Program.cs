// Plays the part of SForce.dll's host application: logs in, posts changes, reads one conduit.
using System;
using System.IO;
using System.Linq;

namespace SForceExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // The first three arguments are required; a fourth gives the since-time, and a fifth
            // names a file of changes that is posted before any reading.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: SForceExample.exe <user>[<TAB><url>] <password> <conduit letter A|C|D|T|O|M> [<since>|- [<post file>]]");
                return 1;
            }

            SForce.SForce sf = new SForce.SForce();
            sf.SetLogPaths("sforce.log", "sforce-error.log");
            if (!sf.Connect(args[0], args[1]))
                return 1;

            char cConduit = args[2][0];
            // A fourth argument of "-" means no since-time, so a post file can still be given
            // while the whole conduit is read.
            string sSince = args.Length > 3 && args[3] != "-" ? args[3] : null;

            if (args.Length > 4)
            {
                string sPost = File.ReadAllText(args[4]);
                string[] saLines = sPost.Split('\n');
                string sIds;
                // The counts come from lines that start with Add, Update or Delete, so a file of
                // two Add lines and one Delete line passes 2, 0 and 1. Splitting at \n leaves any
                // \r at the line ends, which does not affect StartsWith.
                sf.UpdateData(sPost, saLines.Count(l => l.StartsWith("Add")), saLines.Count(l => l.StartsWith("Update")),
                              saLines.Count(l => l.StartsWith("Delete")), out sIds);
                Console.WriteLine("Ids:");
                Console.WriteLine(sIds);
            }

            bool bOpened;
            if (sSince != null)
            {
                Console.WriteLine("IsUpdated: " + sf.IsUpdated(cConduit.ToString(), sSince));
                bOpened = sf.OpenModified(cConduit, sSince);
            }
            else
                bOpened = sf.OpenConduit(cConduit);
            if (!bOpened)
                return 1;

            string sFields;
            sf.GetFieldList(out sFields);
            Console.WriteLine("Fields: " + sFields);

            string sRecords;
            bool bMore;
            do
            {
                // Each string is printed until the call returns false, so at least one call is
                // always made.
                bMore = sf.GetRecordsAsString(out sRecords);
                Console.Write(sRecords);
            } while (bMore);

            string sTime;
            sf.GetServerTime(out sTime);
            Console.WriteLine("Server time: " + sTime);
            return 0;
        }
    }
}
