// Stand-in: the Salesforce org behind the partner API, held in process and shared by every
// SforceService: users, sessions, objects with their fields, records, query cursors and the log of
// deleted records. It is loaded on first use from org.txt beside this assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml;

namespace SForceWrapper.SForceAPI
{
    internal class Org
    {
        private class SObjectType
        {
            public string Name;
            public string Prefix;                   // the first three characters of its Ids
            public List<Field> Fields = new List<Field>();
            public List<Dictionary<string, string>> Records = new List<Dictionary<string, string>>();

            public Field Find(string name)
            {
                return Fields.Find(f => f.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
        }

        private class Cursor
        {
            public sObject[] Records;
            public int Next;
            public int BatchSize;
        }

        private class Deleted
        {
            public string Type;
            public string Id;
            public DateTime When;
        }

        private static Org s_org;

        private List<string[]> m_users = new List<string[]>();     // Id, username, password
        private Dictionary<string, string> m_sessions = new Dictionary<string, string>();
        private Dictionary<string, SObjectType> m_types = new Dictionary<string, SObjectType>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Cursor> m_cursors = new Dictionary<string, Cursor>();
        private List<Deleted> m_deleted = new List<Deleted>();
        private long m_lastId;

        internal static Org Instance
        {
            get
            {
                lock (typeof(Org))
                {
                    if (s_org == null)
                        s_org = new Org(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Org).Assembly.CodeBase).LocalPath), "org.txt"));
                    return s_org;
                }
            }
        }

        private Org(string sPath)
        {
            foreach (string sLine in File.ReadAllLines(sPath))
            {
                if (sLine.Length == 0 || sLine.StartsWith("#"))
                    continue;
                string[] saCols = sLine.Split('\t');
                switch (saCols[0])
                {
                    case "user":
                        m_users.Add(new string[] { saCols[1], saCols[2], saCols[3] });
                        break;

                    case "object":
                        SObjectType type = new SObjectType { Name = saCols[1], Prefix = saCols[2] };
                        for (int i = 3; i < saCols.Length; i++)
                        {
                            string[] saField = saCols[i].Split(':');
                            type.Fields.Add(new Field { name = saField[0], type = (fieldType)Enum.Parse(typeof(fieldType), saField[1]) });
                        }
                        m_types[type.Name] = type;
                        break;

                    case "record":
                        Dictionary<string, string> record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 2; i < saCols.Length; i++)
                        {
                            int iEquals = saCols[i].IndexOf('=');
                            record[saCols[i].Substring(0, iEquals)] = saCols[i].Substring(iEquals + 1);
                        }
                        m_types[saCols[1]].Records.Add(record);
                        m_lastId = Math.Max(m_lastId, long.Parse(record["Id"].Substring(3)));
                        break;
                }
            }
        }

        internal static SoapException Fault(string sCode, string sMessage)
        {
            return new SoapException(sCode + ": " + sMessage, new XmlQualifiedName(sCode, "urn:fault.partner.soap.sforce.com"));
        }

        /// <summary>
        /// Unlike the partner API, where login answers with the server URL of the org's own
        /// instance and sessions time out, this stub hands back the URL the client sent and keeps
        /// every session for the life of the process.
        /// </summary>
        internal LoginResult Login(string sUsername, string sPassword, string sUrl)
        {
            string[] user = m_users.Find(u => u[1].Equals(sUsername, StringComparison.OrdinalIgnoreCase) && u[2] == sPassword);
            if (user == null)
                throw Fault("INVALID_LOGIN", "Invalid username, password, security token; or user locked out.");
            string sSessionId = "00D" + Guid.NewGuid().ToString("N");
            m_sessions[sSessionId] = user[0];
            return new LoginResult { sessionId = sSessionId, serverUrl = sUrl };
        }

        // The id of the user whose session the header carries.
        internal string UserOf(SessionHeader header)
        {
            string sUserId = null;
            if (header == null || header.sessionId == null || !m_sessions.TryGetValue(header.sessionId, out sUserId))
                throw Fault("INVALID_SESSION_ID", "Invalid Session ID found in SessionHeader: Illegal Session");
            return sUserId;
        }

        internal Field[] Describe(string sType)
        {
            return TypeOf(sType).Fields.ToArray();
        }

        internal QueryResult Query(string sQuery, int iBatchSize)
        {
            // This stub reads only select, from and one optional where clause; SOQL's ORDER BY,
            // LIMIT, GROUP BY and OR, which the real API accepts, are not understood here.
            Match m = Regex.Match(sQuery, @"^\s*select\s+(.+?)\s+from\s+(\S+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                throw Fault("MALFORMED_QUERY", "unexpected query: " + sQuery);
            SObjectType type = TypeOf(m.Groups[2].Value);
            string[] saFields = m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            bool bCount = saFields.Length == 1 && saFields[0].Equals("count()", StringComparison.OrdinalIgnoreCase);
            if (!bCount)
                foreach (string sField in saFields)
                    Check(type, sField);

            List<Dictionary<string, string>> matches = Select(type, m.Groups[3].Success ? m.Groups[3].Value : null);
            if (bCount)
                return new QueryResult { size = matches.Count, records = new sObject[0], done = true };

            XmlDocument doc = new XmlDocument();
            Cursor cursor = new Cursor { BatchSize = iBatchSize };
            cursor.Records = matches.Select(record => new sObject
            {
                type = type.Name,
                Id = record["Id"],
                Any = saFields.Select(sField => Element(doc, type, record, sField)).ToArray()
            }).ToArray();
            return Page(cursor, "01g" + Guid.NewGuid().ToString("N"));
        }

        internal QueryResult QueryMore(string sLocator)
        {
            Cursor cursor;
            if (sLocator == null || !m_cursors.TryGetValue(sLocator, out cursor))
                throw Fault("INVALID_QUERY_LOCATOR", "invalid query locator");
            return Page(cursor, sLocator);
        }

        private QueryResult Page(Cursor cursor, string sLocator)
        {
            // The real API treats the batch size only as a request and may return a different
            // number of records, while this stub cuts each page at exactly that size.
            int iCount = Math.Min(cursor.BatchSize, cursor.Records.Length - cursor.Next);
            QueryResult result = new QueryResult { size = cursor.Records.Length, records = new sObject[iCount] };
            Array.Copy(cursor.Records, cursor.Next, result.records, 0, iCount);
            cursor.Next += iCount;
            result.done = cursor.Next >= cursor.Records.Length;
            if (result.done)
                m_cursors.Remove(sLocator);
            else
            {
                m_cursors[sLocator] = cursor;
                result.queryLocator = sLocator;
            }
            return result;
        }

        // The records of a type that meet every condition of a where clause joined by AND.
        private List<Dictionary<string, string>> Select(SObjectType type, string sWhere)
        {
            List<Func<Dictionary<string, string>, bool>> conditions = new List<Func<Dictionary<string, string>, bool>>();
            if (sWhere != null)
                foreach (string sCondition in SplitAnd(sWhere))
                    conditions.Add(Condition(type, sCondition));
            return type.Records.Where(record => conditions.All(c => c(record))).ToList();
        }

        // Splits at each AND that stands outside quotes and parentheses.
        private static List<string> SplitAnd(string sWhere)
        {
            List<string> parts = new List<string>();
            int iDepth = 0, iStart = 0;
            bool bQuoted = false;
            for (int i = 0; i < sWhere.Length; i++)
            {
                char c = sWhere[i];
                if (c == '\'')
                    bQuoted = !bQuoted;
                else if (!bQuoted && c == '(')
                    iDepth++;
                else if (!bQuoted && c == ')')
                    iDepth--;
                else if (!bQuoted && iDepth == 0 && char.IsWhiteSpace(c) && i + 4 < sWhere.Length && char.IsWhiteSpace(sWhere[i + 4])
                         && string.Compare(sWhere, i + 1, "AND", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    parts.Add(sWhere.Substring(iStart, i - iStart).Trim());
                    iStart = i + 4;
                }
            }
            parts.Add(sWhere.Substring(iStart).Trim());
            return parts;
        }

        private Func<Dictionary<string, string>, bool> Condition(SObjectType type, string sCondition)
        {
            Match m = Regex.Match(sCondition, @"^([\w.]+)\s+IN\s*\(\s*SELECT\s+([\w.]+)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                string sField = m.Groups[1].Value, sInner = m.Groups[2].Value;
                SObjectType inner = TypeOf(m.Groups[3].Value);
                Check(type, sField);
                Check(inner, sInner);
                HashSet<string> values = new HashSet<string>(Select(inner, m.Groups[4].Success ? m.Groups[4].Value : null).Select(record => Value(inner, record, sInner)));
                return record => values.Contains(Value(type, record, sField));
            }

            // Only =, != and > are parsed here, and > only against a dateTime literal; real SOQL
            // also has <, <=, >= and LIKE, and allows > on numbers and strings as well.
            m = Regex.Match(sCondition, @"^([\w.]+)\s*(!=|=|>)\s*(.+)$", RegexOptions.Singleline);
            if (!m.Success)
                throw Fault("MALFORMED_QUERY", "unexpected condition: " + sCondition);
            string sName = m.Groups[1].Value, sOperator = m.Groups[2].Value, sLiteral = m.Groups[3].Value.Trim();
            Check(type, sName);
            if (sOperator == ">")
            {
                // a dateTime literal: YYYY-MM-DDThh:mm:ss, then Z or +hh:mm or -hh:mm
                if (!Regex.IsMatch(sLiteral, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(Z|[+-]\d\d:\d\d)$"))
                    throw Fault("MALFORMED_QUERY", "value of filter criterion for field '" + sName + "' must be of type dateTime");
                DateTime since = ParseTime(sLiteral);
                return record =>
                {
                    string sTime = Value(type, record, sName);
                    return sTime != null && ParseTime(sTime) > since;
                };
            }
            // a quoted string, or TRUE or FALSE
            string sValue = sLiteral.Length >= 2 && sLiteral.StartsWith("'") && sLiteral.EndsWith("'") ? sLiteral.Substring(1, sLiteral.Length - 2) : sLiteral;
            bool bEqual = sOperator == "=";
            return record => string.Equals(Value(type, record, sName), sValue, StringComparison.OrdinalIgnoreCase) == bEqual;
        }

        private static DateTime ParseTime(string sTime)
        {
            return DateTime.Parse(sTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private SObjectType TypeOf(string sType)
        {
            SObjectType type;
            if (sType == null || !m_types.TryGetValue(sType, out type))
                throw Fault("INVALID_TYPE", "sObject type '" + sType + "' is not supported.");
            return type;
        }

        // Throws unless the type has the field; "Account.Name" is the Name of the Account in AccountId.
        private Field Check(SObjectType type, string sField)
        {
            int iDot = sField.IndexOf('.');
            if (iDot >= 0)
            {
                Check(type, sField.Substring(0, iDot) + "Id");
                return Check(TypeOf(sField.Substring(0, iDot)), sField.Substring(iDot + 1));
            }
            Field field = type.Find(sField);
            if (field == null)
                throw Fault("INVALID_FIELD", "No such column '" + sField + "' on entity '" + type.Name + "'");
            return field;
        }

        private string Value(SObjectType type, Dictionary<string, string> record, string sField)
        {
            string sValue;
            int iDot = sField.IndexOf('.');
            if (iDot < 0)
                return record.TryGetValue(sField, out sValue) ? sValue : null;

            SObjectType parentType = TypeOf(sField.Substring(0, iDot));
            string sParentId = Value(type, record, sField.Substring(0, iDot) + "Id");
            Dictionary<string, string> parent = parentType.Records.Find(r => r["Id"] == sParentId);
            return parent == null ? null : Value(parentType, parent, sField.Substring(iDot + 1));
        }

        // A field of a record as the API returns it; "Account.Name" comes as <Account><Name>...</Name></Account>.
        private XmlElement Element(XmlDocument doc, SObjectType type, Dictionary<string, string> record, string sField)
        {
            int iDot = sField.IndexOf('.');
            string sValue = Value(type, record, sField) ?? "";
            if (iDot < 0)
            {
                XmlElement element = doc.CreateElement(type.Find(sField).name);
                element.InnerText = sValue;
                return element;
            }
            XmlElement parent = doc.CreateElement(sField.Substring(0, iDot));
            parent.AppendChild(doc.CreateElement(sField.Substring(iDot + 1))).InnerText = sValue;
            return parent;
        }

        internal SaveResult[] Save(sObject[] objects, string sUserId, bool bCreate)
        {
            return objects.Select(o =>
            {
                try
                {
                    SObjectType type = TypeOf(o.type);
                    Dictionary<string, string> record = bCreate ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : Find(type, o.Id);
                    // every name is checked before any value is set
                    List<KeyValuePair<string, string>> changes = new List<KeyValuePair<string, string>>();
                    foreach (XmlElement element in o.Any ?? new XmlElement[0])
                        if (element != null)
                            changes.Add(new KeyValuePair<string, string>(Check(type, element.LocalName).name, element.InnerText));
                    foreach (string sField in o.fieldsToNull ?? new string[0])
                        changes.Add(new KeyValuePair<string, string>(Check(type, sField).name, null));

                    foreach (KeyValuePair<string, string> change in changes)
                        record[change.Key] = change.Value;
                    if (bCreate)
                    {
                        // Ids here are the type's prefix plus twelve digits from one counter
                        // shared by all types, so 003 after 261 gives 003000000000262; that is 15
                        // characters, whereas the partner API returns 18-character Ids.
                        record["Id"] = type.Prefix + (++m_lastId).ToString("D12");
                        if (type.Find("OwnerId") != null && !record.ContainsKey("OwnerId"))
                            record["OwnerId"] = sUserId;
                        type.Records.Add(record);
                    }
                    // Only LastModifiedDate, and OwnerId on create, are set by this stub; the
                    // platform also fills CreatedDate, CreatedById, LastModifiedById and
                    // SystemModstamp.
                    record["LastModifiedDate"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);     // whole seconds
                    return new SaveResult { success = true, id = record["Id"] };
                }
                catch (SoapException e)
                {
                    return new SaveResult { success = false, errors = new Error[] { ErrorOf(e) } };
                }
            }).ToArray();
        }

        internal DeleteResult[] Delete(string[] saIds)
        {
            // Deleting removes the record outright here; on the platform it goes to the Recycle
            // Bin, where queryAll can still find it.
            return saIds.Select(sId =>
            {
                // the type whose records held the Id, which are removed
                SObjectType type = m_types.Values.FirstOrDefault(t => t.Records.RemoveAll(r => r["Id"] == sId) > 0);
                if (type == null)
                    return new DeleteResult { success = false, id = sId, errors = new Error[] { new Error { statusCode = StatusCode.INVALID_ID_FIELD, message = "no record with Id '" + sId + "'" } } };
                m_deleted.Add(new Deleted { Type = type.Name, Id = sId, When = DateTime.UtcNow });
                return new DeleteResult { success = true, id = sId };
            }).ToArray();
        }

        internal GetDeletedResult GetDeleted(string sType, DateTime start, DateTime end)
        {
            string sName = TypeOf(sType).Name;
            start = start.ToUniversalTime();
            end = end.ToUniversalTime();
            return new GetDeletedResult
            {
                deletedRecords = m_deleted.Where(d => d.Type == sName && d.When >= start && d.When <= end)
                                          .Select(d => new DeletedRecord { id = d.Id }).ToArray()
            };
        }

        private Dictionary<string, string> Find(SObjectType type, string sId)
        {
            Dictionary<string, string> record = type.Records.Find(r => r["Id"] == sId);
            if (record == null)
                throw Fault("INVALID_ID_FIELD", "no " + type.Name + " with Id '" + sId + "'");
            return record;
        }

        private static Error ErrorOf(SoapException e)
        {
            return new Error { statusCode = (StatusCode)Enum.Parse(typeof(StatusCode), e.Code.Name), message = e.Message };
        }
    }
}
