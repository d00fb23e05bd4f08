/*
 * Runs ElroVia.exe's Main in this process with its console captured, against an SMTP listener on
 * the loopback address that records the RCPT TO addresses and the DATA text it receives. Mail is
 * described once by arguments and once by an XML file given with -file=, and both must reach the
 * same two recipients. The tests expect exit code 1 after a sent mail and 0 after the usage text
 * or a failed send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The mailer's tests redirect the console, and the Salesforce stand-in's org is shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ElroViaTests
    {
        // A small SMTP server on 127.0.0.1 that takes one connection and keeps what it is sent.
        private class SmtpListener : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which Port then reads from the bound
            /// endpoint, so each listener gets its own.
            /// </summary>
            private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Task m_task;
            public readonly List<string> Recipients = new List<string>();
            public string Data = "";

            public SmtpListener()
            {
                // Start makes the port accept connections at once, and Serve takes one of them on
                // a pool thread.
                m_listener.Start();
                m_task = Task.Run(() => Serve());
            }

            public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

            private void Serve()
            {
                using (TcpClient client = m_listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 test");
                    string sLine;
                    while ((sLine = reader.ReadLine()) != null)
                    {
                        if (sLine.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                            Recipients.Add(sLine.Substring(8).Trim(' ', '<', '>'));
                        else if (sLine == "DATA")
                        {
                            writer.WriteLine("354 go ahead");
                            // Lines up to the lone dot are kept, joined by \n; the 250 written
                            // after this branch then answers the end of the message.
                            while ((sLine = reader.ReadLine()) != ".")
                                Data += sLine + "\n";
                        }
                        else if (sLine == "QUIT")
                        {
                            writer.WriteLine("221 bye");
                            // QUIT leaves the loop before the shared 250 reply, so its only answer
                            // is 221.
                            break;
                        }
                        writer.WriteLine("250 ok");
                    }
                }
            }

            public void Wait()
            {
                // Waiting lets the mailer finish its session, so Recipients and Data are complete
                // before they are checked; ten seconds without that fails the test.
                Assert.True(m_task.Wait(10000));
            }

            public void Dispose()
            {
                // Stopping the listener frees the port; the tests that expect no mail never call
                // Wait.
                m_listener.Stop();
            }
        }

        // Runs ElroVia.exe's Main and gives its exit code and what it printed.
        private static int Run(out string sOutput, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The argument array goes inside an object array so that Main receives it as its
                // single string[] parameter; the cast needs Main to return int.
                return (int)Assembly.Load("ElroVia").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring the console in finally keeps a throwing Main from leaving later output
                // captured.
                Console.SetOut(console);
                sOutput = output.ToString();
            }
        }

        private static void AssertDelivered(SmtpListener listener, int iExit, string sOutput)
        {
            listener.Wait();
            Assert.Equal(1, iExit);
            Assert.Contains("Email successfully", sOutput);
            // The two addresses from the to list must arrive as separate RCPT TO commands, in the
            // order given.
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, listener.Recipients);
            Assert.Contains("Subject: Hello", listener.Data);
            Assert.Contains("Body text", listener.Data);
        }

        [Fact]
        public void SendsFromArguments()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                string sOutput;
                int iExit = Run(out sOutput, "-h=127.0.0.1", "-i=" + listener.Port, "-f=from@example.com",
                                "-t=a@example.com;b@example.com", "-s=Hello", "-b=Body text");
                AssertDelivered(listener, iExit, sOutput);
            }
        }

        [Fact]
        public void SendsFromFile()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                string sFile = Path.GetTempFileName();
                File.WriteAllText(sFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<email><to>a@example.com</to><to>b@example.com</to><from>from@example.com</from>" +
                    "<host>127.0.0.1</host><port>" + listener.Port + "</port><subject>Hello</subject><body>Body text</body></email>");
                string sOutput;
                int iExit = Run(out sOutput, "-file=" + sFile);
                AssertDelivered(listener, iExit, sOutput);
            }
        }

        [Fact]
        public void MissingArgumentShowsUsage()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                string sOutput;
                // Every argument but -b is given, and the listener serves only to show that no
                // RCPT TO arrived.
                int iExit = Run(out sOutput, "-h=127.0.0.1", "-i=" + listener.Port, "-f=from@example.com", "-t=a@example.com", "-s=Hello");
                Assert.Equal(0, iExit);
                Assert.Contains("Usage:", sOutput);
                Assert.Empty(listener.Recipients);
            }
        }

        [Fact]
        public void NoServerFails()
        {
            int iPort;
            using (SmtpListener listener = new SmtpListener())
                iPort = listener.Port;      // free again once stopped
            string sOutput;
            // Nothing listens on the stopped port, so the connection is refused and the mailer
            // must report a failed send.
            int iExit = Run(out sOutput, "-h=127.0.0.1", "-i=" + iPort, "-f=from@example.com", "-t=a@example.com", "-s=Hello", "-b=Body text");
            Assert.Equal(0, iExit);
            Assert.Contains("Email failed to send", sOutput);
        }
    }
}
