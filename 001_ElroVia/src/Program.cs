/*
 * Sends one email from the command line, taking host, port, password, recipients, sender, subject
 * and body either from -x= switches or from an XML file named by -file=. Main parses the switches
 * and lets a readable file replace every field. If a required field is still null, it prints usage
 * and sends nothing; otherwise it hands the fields to ElroVia.SendMail. ParseEmailFile reads the
 * XML and passes the stored password through SellazaEncrypt in decrypt mode, turning hex text back
 * into the plain password. The process exits with 1 after a send reported as successful and 0
 * otherwise.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.IO;
using System.Xml;

namespace ElroVia
{
    class Program
    {
        static int Main(string[] args)
        {
            string sHost = null;
            // Port stays 25 unless an -i= switch or a <port> element sets it.
            int iPort = 25;
            string sTo = null ;
            string sFrom = null ;
            string sSubject = null ;
            string sBody = null ;
            string sFailureReason = null ;
            string sPassword = null ;
            string sFileName = null ;
            bool bContinue = true;
            int iReturn = 0;

            if (args != null)
            {
                // Switches are matched by exact prefix in any order, unknown arguments are
                // ignored, and a repeated switch keeps its last value; "-file=" never matches
                // "-f=" because its third character differs.
                foreach (string sArg in args)
                {
                    if (sArg.StartsWith("-h="))
                    {
                        sHost = sArg.Substring(3).Trim();
                    }
                    else if (sArg.StartsWith("-f="))
                    {
                        sFrom = sArg.Substring(3).Trim();
                    }
                    else if (sArg.StartsWith("-t="))
                    {
                        sTo = sArg.Substring(3).Trim();
                    }
                    else if (sArg.StartsWith("-s="))
                    {
                        sSubject = sArg.Substring(3).Trim();
                    }
                    else if (sArg.StartsWith("-b="))
                    {
                        sBody = sArg.Substring(3).Trim();
                    }
                    else if (sArg.StartsWith("-file="))
                    {
                        sFileName = sArg.Substring(6).Trim();
                    }
                    else if (sArg.StartsWith("-p="))
                    {
                        sPassword = sArg.Substring(3).Trim();
                    }
                    else if (sArg.StartsWith("-i="))
                    {
                        // Convert.ToInt32 throws on a non-numeric port, and Main does not catch
                        // it.
                        iPort = Convert.ToInt32(sArg.Substring(3).Trim());
                    }
                }

                // ParseEmailFile assigns all its out parameters, so a -file= switch overwrites
                // every value from the other switches, whatever their order. On failure only sHost
                // is reset to null, which alone is enough to fail the required-field check below.
                if (sFileName != null)
                {
                    // a file that can't be read shows the usage
                    if (!ParseEmailFile(sFileName, out sHost, out iPort, out sPassword, out sTo, out sFrom, out sSubject, out sBody))
                        sHost = null;
                }

            }

            // Password and port are optional and not tested; empty strings pass this check, only
            // null fails it.
            if (args == null || sHost == null || sFrom == null || sTo == null || sSubject == null || sBody == null)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("------");
                Console.WriteLine("Pass in all these parameters:");
                Console.WriteLine("  -h=<host server>      [required]");
                Console.WriteLine("  -f=<from>             [required]");
                Console.WriteLine("  -t=<to>               [required]");
                Console.WriteLine("  -s=<subject>          [required]");
                Console.WriteLine("  -b=<body>             [required]");
                Console.WriteLine("  -p=<password>         [optional, sometimes required for authentication]");
                Console.WriteLine("  -i=<smtp port>        [optional]");
                Console.WriteLine("");
                Console.WriteLine("OR this parameter:");
                Console.WriteLine("");
                Console.WriteLine("  -file=<filename>      [required] (see file format below)");
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("File Format:");
                Console.WriteLine("  <email>");
                Console.WriteLine("    <to>to@person.com</to>   [may contain multiple <to> parameters for multiple recipients]");
                Console.WriteLine("    <from>from@persom.com</from>");
                Console.WriteLine("    <subject>The Subject</subject>");
                Console.WriteLine("    <host>host.com</host>");
                Console.WriteLine("    <password>Password</password>");
                Console.WriteLine("    <port>25</port>");
                Console.WriteLine("    <body>Multi line body can be here</body>");
                Console.WriteLine("  </email>");

                // Skipping the send leaves iReturn at 0, so printing usage also exits with 0.
                bContinue = false;
            }


            if (bContinue)
            {
                // SendMail reports why it failed through sFailureReason, which is printed only on
                // the failure branch.
                if (ElroVia.SendMail(sHost, iPort, sPassword, sTo, sFrom, sSubject, sBody, out sFailureReason))
                {
                    Console.WriteLine("Email successfully");
                    iReturn = 1;
                }
                else
                {
                    Console.WriteLine("Email failed to send");
                    Console.WriteLine(sFailureReason);
                    iReturn = 0;
                }
            }

            return iReturn;
        }

        /// <summary>
        /// Returns true once the file has been read and parsed. Any exception, from a missing file,
        /// malformed XML or a non-numeric port, is swallowed and gives false, though values
        /// assigned before it remain. Defaults are set first because every out parameter must be
        /// assigned before returning.
        /// </summary>
        private static bool ParseEmailFile(string sFileName, out string sHost, out int iPort, out string sPassword, out string sTo, out string sFrom, out string sSubject, out string sBody)
        {
            bool bSuccess = false;
            FileStream fileStream = null;
            StreamReader sr = null;
            string sXml = null;
            int iCount = 0;
            int iIndex = 0;
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xmlNodeEmail = null;
            XmlNode xmlNodeChild = null;

            // With no resolver, loading does not fetch external DTDs or entities that the file
            // refers to.
            xmlDoc.XmlResolver = null;

            sHost = "";
            iPort = 25;
            sPassword = "";
            sTo = "";
            sFrom = "";
            sSubject = "";
            sBody = "";
    
            try
            {
                fileStream = new FileStream(sFileName, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fileStream);

                if (fileStream != null)
                {
                    sXml = sr.ReadToEnd();
                    fileStream.Close();
                    xmlDoc.LoadXml(sXml);
                    xmlNodeEmail = xmlDoc.DocumentElement;

                    // Names compare without case, so <EMAIL> and <email> both match; any other
                    // root element still returns true with every field left at its default.
                    if (xmlNodeEmail.Name.Equals("Email", StringComparison.CurrentCultureIgnoreCase))
                    {
                        iCount = xmlNodeEmail.ChildNodes.Count;

                        // Only direct children of the root are examined and unrecognised elements
                        // are skipped; InnerText gathers the text of any markup nested inside a
                        // child.
                        for (iIndex = 0; iIndex < iCount; iIndex++)
                        {
                            xmlNodeChild = xmlNodeEmail.ChildNodes[iIndex];

                            if (xmlNodeChild.Name.Equals("To", StringComparison.CurrentCultureIgnoreCase))
                            {
                                if (sTo != "")
                                {
                                    sTo += ";";
                                }

                                sTo += xmlNodeChild.InnerText;
                            }
                            else if (xmlNodeChild.Name.Equals("From", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Apart from <to>, a repeated element overwrites the earlier one,
                                // so the last occurrence wins.
                                sFrom = xmlNodeChild.InnerText;
                            }
                            else if (xmlNodeChild.Name.Equals("Subject", StringComparison.CurrentCultureIgnoreCase))
                            {
                                sSubject = xmlNodeChild.InnerText;
                            }
                            else if (xmlNodeChild.Name.Equals("Password", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // The file holds the password as hex text produced by encrypt
                                // mode, so it is decrypted here; a -p= password is used exactly as
                                // typed.
                                sPassword = SellazaEncrypt(xmlNodeChild.InnerText, true);
                            }
                            else if (xmlNodeChild.Name.Equals("Port", StringComparison.CurrentCultureIgnoreCase))
                            {
                                iPort = Convert.ToInt32(xmlNodeChild.InnerText);
                            }
                            else if (xmlNodeChild.Name.Equals("Body", StringComparison.CurrentCultureIgnoreCase))
                            {
                                sBody = xmlNodeChild.InnerText;
                            }
                            else if (xmlNodeChild.Name.Equals("Host", StringComparison.CurrentCultureIgnoreCase))
                            {
                                sHost = xmlNodeChild.InnerText;
                            }


                        }
                    }

                    bSuccess = true;
                }
            }
            catch (Exception)
            {
            }

            return bSuccess;
    
        }

        //This source implements the RC4 symetric encryption with a fixed key and printable hex for encryption and decryption
        // pass in false for bDecrypt to encrypt
        // pass in true for bDecrypt to decrypt
        private static string SellazaEncrypt(string sStr, bool bDecrypt)
        {
            int x, y, z, k;
            string l_key = "RC4_KEY_PLACEHOLDER";
            char[] key = new char[256];
            char[] box = new char[256];
            char mtemp, ctemp;
            string cipher = "";
            int itmp = 0;

            // Decrypt mode first turns each pair of hex digits into one character, e.g. "4f"
            // becomes char 0x4F, so the XOR stage below works on the raw cipher characters.
            if (bDecrypt) //from encrypted format into plain text
            {
                string sTxt = "";
                char[] sHexBuf = new char[10];

                for (x = 0; x < sStr.Length; x++)
                {
                    sHexBuf[0] = sStr[x];
                    sHexBuf[1] = sStr[++x];

                    itmp = Int32.Parse(new string(sHexBuf), System.Globalization.NumberStyles.HexNumber);
                    sTxt = sTxt + ((char)itmp).ToString();
                }

                sStr = sTxt;
            }

            //assign each caharcter in the key array the corresponding
            //character in the key string is used in a circular manner
            for (x = 0; x < 256; x++)
            {
                // Repeats the key string to fill 256 slots, e.g. with a five-character key slot 5
                // takes character 0 again; box starts as the identity permutation 0 to 255.
                key[x] = l_key[x % l_key.Length];
                box[x] = (char)x;
            }

            //use the key to layout the boxes in a typical RC4 manner
            y = 0;
            // Each slot is swapped with one chosen by a running sum of key and box values, giving
            // a permutation that depends only on the key. Box values stay within 0 to 255, so
            // every index here and below is in range.
            for (x = 0; x < 256; x++)
            {
                y = (y + key[x] + box[x]) % 256;
                mtemp = box[x];
                box[x] = box[y];
                box[y] = mtemp;
            }

            //have the boxes encrypt the input
            y = 0;
            z = 0;
            for (x = 0; x < sStr.Length; x++)
            {
                y = (y + 1) % 256;
                z = (z + box[y]) % 256;
                mtemp = box[y];
                box[y] = box[z];
                box[z] = mtemp;
                // Each step swaps two box entries and picks keystream value k, which is XORed into
                // the character. The fixed key always yields the same keystream, so running
                // ciphertext through again restores the plain text.
                k = box[(box[y] + box[z]) % 256];
                ctemp = (char)((sStr[x]) ^ k);
                cipher += ctemp;
            }

            // Encrypt mode writes each character as lowercase hex, padded to two digits, e.g. 10
            // becomes "0a", which is the form decrypt mode reads back.
            if (!bDecrypt) //from plain text to encrypted format
            {
                string sTmpHex = "";

                for (x = 0; x < cipher.Length; x++)
                {
                    itmp = cipher[x];
                    sTmpHex = sTmpHex + Convert.ToString(itmp, 16).PadLeft(2, '0');
                }

                cipher = sTmpHex;
            }

            //return the cipher text as a string
            return cipher;
        }
    } 
}
