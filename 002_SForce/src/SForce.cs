/*
 * Synchronises records between a caller and Salesforce through the SOAP partner binding,
 * exchanging them as tab-delimited text. Connect or SessionConnect creates the binding, attaches
 * the session and stores the user id; that id and SetFilter then shape the owner clauses that
 * OpenConduit builds into a query for a one-letter record type. GetRecordsAsString is called
 * repeatedly to drain that query page by page, adding event deletions after the last page, while
 * UpdateData splits posted Add, Update and Delete lines into batches of up to 200 for the create,
 * update and delete calls. The binding, the open query result and the field list are shared
 * instance state, so a connect must come before any query or save, and OpenConduit before reading
 * records. Progress and errors go as numbered lines to the log files given to SetLogPaths.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Xml;
using System.Collections;

using SForceWrapper.SForceAPI;

namespace SForce
{
    /// <summary>
    /// Holds one binding and one open query at a time. Public methods report through a bool; where
    /// they catch an exception they write it to both logs and, except in IsUpdated, return false,
    /// and several of them also show a warning message box.
    /// </summary>
    public class SForce
    {
        /// <summary>
        /// Comma-separated select list that OpenConduit builds for the current record type and
        /// GetFieldList hands back unchanged.
        /// </summary>
        private string m_sConduitFields;        // fields we pull back

        private string m_sLogPath;              // the path to the logging file
        private string m_sErrorLogPath;         // the path to the error logging file
        /// <summary>
        /// Starts at 1 and rises after each LogWrite, so the numbers run across all log output of
        /// this instance rather than per method.
        /// </summary>
        private int m_iLogLine = 1;             // current line being logged
        /// <summary>
        /// ErrorLogWrite quotes this number in the main log so the two files can be matched line to
        /// line.
        /// </summary>
        private int m_iErrorLogLine = 1;        // current error line being logged

        /// <summary>
        /// Replaced by Connect and SessionConnect; the query, describe and save methods use it
        /// without checking that a connect has happened.
        /// </summary>
        private SforceService m_binding;        // soap binding used for everything

        /// <summary>
        /// Set by OpenConduit and replaced page by page through queryMore in GetRecordsAsString.
        /// IsUpdated also stores its count queries here, so calling it between OpenConduit and the
        /// reads drops the open query.
        /// </summary>
        private QueryResult m_qRecordCollection;    // collection of records being worked with
        /// <summary>
        /// Filled only for the event type when a since-time is given; GetRecordsAsString appends it
        /// after the last page and then sets it back to null.
        /// </summary>
        private GetDeletedResult m_deletedRecords;  // collection of deleted records being worked with
        /// <summary>
        /// Set to the query's total size by OpenConduit, then lowered by the length of each page
        /// that queryMore fetches.
        /// </summary>
        private int m_iRecordCount;                 // total number of records being worked with

        /// <summary>
        /// Taken from getUserInfo on connect and pasted into the owner and account-team clauses of
        /// OpenConduit.
        /// </summary>
        private string m_sUserId;               // the id of the logged in user
        /// <summary>
        /// Read by OpenConduit only for the Task, Account and Contact branches; other types ignore
        /// it.
        /// </summary>
        private int m_iOwnerFilter;             // 0   all records ( default )
                                                // 1   my records ( records owned by loggedin user )

        private sObject[] m_soaCreateRecords;   // currently creating records. a batch of 200
        /// <summary>
        /// Reallocated at the start of each batch, sized to 200 or to what is left, and filled by
        /// UpdateStringToObject.
        /// </summary>
        private sObject[] m_soaUpdateRecords;   // currently updating records. a batch of 200
        /// <summary>
        /// Holds bare record ids, not sObjects, since the delete call takes only ids.
        /// </summary>
        private string[] m_saDeleteRecords;     // currently deleting records. a batch of 200

        /// <summary>
        /// Stores both paths and always returns true. An empty string turns the matching log off,
        /// because both writers skip their work when the path equals "".
        /// </summary>
        public bool SetLogPaths(
            string sLogPath,
            string sErrorLogPath)
        {
            m_sLogPath = sLogPath;
            m_sErrorLogPath = sErrorLogPath;

            return true;
        }

	// Connect two ways: connect with explicit URL use just "user" name; connect using common URL use ("user\turl")
        public bool Connect(
            string sUsername,
            string sPassword)
        {
            // A fresh binding on each call drops any earlier session and query options.
            m_binding = new SforceService();

            try
            {
	        // Set the SalesForce ClientId needed for community recognition
                string clientID = "YOUR_CLIENT_ID";
                // The client id travels as a call-options header on the calls made through this
                // binding.
                CallOptions co = new CallOptions();
                co.client = clientID;
                m_binding.CallOptionsValue = co;

	        // Check for custom login domain information
                char[] tabdelim = { '\t' };
                // The user name may carry a login endpoint after a tab: "name<TAB>endpoint" splits
                // into two parts, and the second becomes url; a plain name splits into one part,
                // url stays null and the binding keeps its default endpoint.
                string[] loginfo = sUsername.Split(tabdelim);
                sUsername = loginfo[0];
                string url = null;
                if (loginfo.Length > 1)
                    url = loginfo[1];
            
                if (url != null)
                {
                    LogWrite("Connect() Using custom URL " + url);
                    // Must be set before login so the login request itself goes to the custom
                    // endpoint.
                    m_binding.Url = url;
                }

                LogWrite("Connect() Connecting...");
                // ServicePointManager is process-wide, so enabling TLS 1.0 to 1.2 here affects
                // every later HTTPS connection in the process, not only this binding.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // A failed login throws, which lands in the catch below with the session header
                // and user id left unset.
                LoginResult lr = m_binding.login(
                    sUsername,
                    sPassword);
            
          
                // From here on the binding sends this session id with each call; GetSessionID
                // reads it back.
                m_binding.SessionHeaderValue = new SessionHeader();
                m_binding.SessionHeaderValue.sessionId = lr.sessionId;

                LogWrite("Connect() Connected");

                // server param is most likely a unique url only used for this user, so
                // replace the url set in the app.config with the new url.
                m_binding.Url = lr.serverUrl;
                // The logged URL is the one GetSessionID later returns for SessionConnect.
                LogWrite("Connect() using API Url " + m_binding.Url);

                // This is the first call through the per-user server URL, so it also confirms the
                // new endpoint answers.
                GetUserInfoResult userInfo = m_binding.getUserInfo();
                m_sUserId = userInfo.userId;
                LogWrite("Connect() UserId = " + m_sUserId);
                
                return true;
            }
            catch (Exception e)
            {
                // The binding stays as the new, unauthenticated instance created above, so later
                // calls fail until a connect succeeds.
                LogWrite("Exception: DLL Connect()");
                ErrorLogWrite(e.Message, e);
                MessageBox.Show(e.Message,
                                "SalesForce Login failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return false;      
            }    
        }


        /// <summary>
        /// Returns the session id and endpoint of the current binding so another caller can pass
        /// them to SessionConnect. Before any connect, m_binding is null and the access throws,
        /// which leaves both outputs as "" and returns false.
        /// </summary>
        public bool GetSessionID(out string sSessionID, out string sURL)
        {
            sSessionID = "";
            sURL = "";

            try
            {
                // Both values are only copied out; the binding itself is unchanged.
                sSessionID = m_binding.SessionHeaderValue.sessionId;
                sURL = m_binding.Url;
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL GetSessionID()");
                ErrorLogWrite(e.Message, e);
                return false;
            }

            return true;
        }

        public bool SessionConnect(
            string sUrl, string sSessionId)
        {
            // This reuses an existing session and skips the login step; the user id for the owner
            // filters is fetched with that session.
            m_binding = new SforceService();

            try
            {
                // The same client id header that Connect sets.
                m_binding.CallOptionsValue = new CallOptions();
                m_binding.CallOptionsValue.client = "YOUR_CLIENT_ID";

                m_binding.SessionHeaderValue = new SessionHeader();
                m_binding.SessionHeaderValue.sessionId = sSessionId;

                // No login is made, so getUserInfo below is the first call that tests whether the
                // session id and URL are still valid.
                m_binding.Url = sUrl;

                // If the session has expired this throws, and the catch reports it as a failed
                // login.
                m_sUserId = m_binding.getUserInfo().userId;

                return true;
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL Connect()");
                ErrorLogWrite(e.Message, e);
                MessageBox.Show(e.Message,
                                "SalesForce Login failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return false;
            }
        }


        /// <summary>
        /// Same as OpenConduit with a since-time; sLastModified must already be a query dateTime
        /// literal.
        /// </summary>
        public bool OpenModified(
            char cType,
            string sLastModified)
        {
            return OpenConduit(cType, sLastModified);
        }

        /// <summary>
        /// Passing null leaves out the LastModifiedDate clause and, for events, skips fetching
        /// deletions.
        /// </summary>
        public bool OpenConduit(char cType)
        {
            return OpenConduit(cType, null);
        }

        /// <summary>
        /// Maps the type letter to a table and base fields, describes the object to learn whether
        /// it has OwnerId and which extra fields exist, widens the field list, builds the where
        /// clause from owner filter and since-time, runs the query and, for events with a
        /// since-time, fetches deletions. The first page is kept in m_qRecordCollection for
        /// GetRecordsAsString.
        /// </summary>
        public bool OpenConduit(
            char cType,
            string sLastModified)
        {
            // Stored on the binding, so the page size also holds for the queryMore calls that
            // GetRecordsAsString makes.
            m_binding.QueryOptionsValue = new QueryOptions();
            m_binding.QueryOptionsValue.batchSize = 250;		// retrieve this many records a batch
            m_binding.QueryOptionsValue.batchSizeSpecified = true;	// just for good luck
            string newTable = null;
            string sWhere = null;
            // Cleared first so deletions fetched by an earlier event query are not appended to
            // this type's records.
            m_deletedRecords = null;

            // Only the event type fills this list; for the others the third describe is skipped.
            string[] sExclude = null;
            // Stays true if the describe returns no fields, so the owner clauses are then kept.
            bool fOwnerIdSupported = true;
            // all the fields we will be retrieving for the various conduits is all the contact fields 
            // plus a few salesforce defined ones, per sType
            switch (cType)
            {
                case 'A':   // contact
                    newTable = "Contact";
                    m_sConduitFields = "Id, LastModifiedDate, Account.Name";
                    break;

                case 'C':   // account
                    newTable = "Account";
                    m_sConduitFields = "Id, LastModifiedDate";
                    break;

                case 'D':   // event
                    newTable = "Event";
                    m_sConduitFields = "Id, LastModifiedDate, OwnerId, WhatId, WhoId, Subject, ActivityDate, ActivityDateTime, DurationInMinutes";
                    // Despite the variable name, each of these fields is added to the query when
                    // the Event describe lists it, and only the ones it lacks are logged as
                    // excluded.
                    sExclude = new string[] { 
						"IsAllDayEvent",
                        "Location",
                        "Description",
                        "IsPrivate",
                        "ShowAs",
                        "IsReminderSet",
                        "ReminderDateTime",
                        "RecurrenceActivityId",
                        "IsRecurrence",
                        "RecurrenceStartDateTime",
                        "RecurrenceEndDateOnly",
                        "RecurrenceTimeZoneSidKey",
                        "RecurrenceType",
                        "RecurrenceInterval",
                        "RecurrenceDayOfWeekMask",
                        "RecurrenceDayOfMonth",
                        "RecurrenceInstance",
                        "RecurrenceMonthOfYear"
                    };
                    break;
                case 'T':   // task
                    newTable = "Task";
                    // The Task list is fixed; no describe-based fields are added, only OwnerId may
                    // be removed.
                    m_sConduitFields = "Id, OwnerId, WhoId, Subject, ActivityDate, Status, Priority, Description, IsClosed, LastModifiedDate, ReminderDateTime, IsReminderSet, RecurrenceActivityId, IsRecurrence, RecurrenceStartDateOnly, RecurrenceEndDateOnly, RecurrenceTimeZoneSidKey, RecurrenceType, RecurrenceInterval, RecurrenceDayOfWeekMask, RecurrenceDayOfMonth, RecurrenceInstance, RecurrenceMonthOfYear";
                    break;

                case 'O':   // opportunity
                    newTable = "Opportunity";
                    // Account.Name is a relationship field, so the account name comes back nested
                    // under each opportunity.
                    m_sConduitFields = "Id, OwnerId, LastModifiedDate, AccountId, Account.Name, Name, Description, StageName, Probability, Amount, Type, IsClosed, CloseDate, IsDeleted, IsWon";
                    break;
                case 'M': // Notes
                    newTable = "Note";
                    m_sConduitFields = "Id, OwnerId, ParentId, Title, IsPrivate, Body, LastModifiedDate";
                    break;

            }
            try
            {
                /// verifies the OwnerId field exists in the conduit and adds it to the conduit fields
                string sAllFields = "";
                LogWrite("Checking for OwnerId field");
                // One describe serves both the OwnerId test and the full field list written to the
                // log.
                DescribeSObjectResult result = m_binding.describeSObject(newTable);
                if(result != null)
                { 
                    if(result.fields.GetLength(0) > 0)
                    {
                        // Once fields are present the flag turns false until a field named OwnerId
                        // is found, compared without regard to case.
                        fOwnerIdSupported = false;
                        for(int i=0; i< result.fields.GetLength(0); i++)
                        {
                            if(result.fields[i].name.Equals("OwnerId", StringComparison.InvariantCultureIgnoreCase))
                                fOwnerIdSupported = true;
                            // Separator before every name but the first, giving "A, B, C".
                            if(sAllFields.Length>0)
                                sAllFields += ", ";
                            sAllFields += result.fields[i].name;
                        }
                    }
                }
                if(fOwnerIdSupported == true)
                {
                    LogWrite("Found OwnerId field");
                }
                else
                {
                    LogWrite("Failed to find OwnerId field");
                }
                // The match needs the trailing comma, and in the lists above OwnerId is always
                // followed by one. For events, "Id, LastModifiedDate, OwnerId, WhatId, ..."
                // becomes "Id, LastModifiedDate,  WhatId, ...", which the query still accepts.
                string ownerId = "OwnerId,";
                if(fOwnerIdSupported == false && m_sConduitFields.ToLower().Contains(ownerId.ToLower()))
                {
                    LogWrite("Removing \"OwnerId\" from conduit fields, since not supported");
                    // Lowercasing keeps these ASCII names the same length, so an index found in
                    // the lowered text cuts the original at the same place.
                    int iIndex = m_sConduitFields.ToLower().IndexOf(ownerId.ToLower());
                    if(iIndex >= 0)
                        m_sConduitFields = m_sConduitFields.Substring(0, iIndex) + m_sConduitFields.Substring(iIndex + ownerId.Length);
                }
                LogWrite("All Fields: " + sAllFields);

               
                // add all text fields pertaining to account/contact, unless told NOT to
                if (cType == 'A' || cType == 'C')
                {
                    // For contacts and accounts every string, textarea, phone, email and url field
                    // is appended, plus Birthdate and Salutation whatever their type, so the
                    // column set follows the org's own fields.
                    DescribeSObjectResult result2 = m_binding.describeSObject(newTable);
                    for (int i = 0; i < result2.fields.GetLength(0); i++)
                    {
                        fieldType ft = result2.fields[i].type;
                        string fn = result2.fields[i].name;
                        switch (ft)
                        {
                            // text fields
                            case fieldType.@string:
                            case fieldType.textarea:
                            case fieldType.phone:
                            case fieldType.email:
                            case fieldType.url:
                                {
                                    m_sConduitFields += ", " + fn;  // add the fields as we find more
                                }
                                break;
                            default:
                                // additional field types we want to support below
                                if (fn == "Birthdate" || fn == "Salutation")
                                    m_sConduitFields += ", " + fn;  // add the fields as we find more
                                break;
                        }
                    }
                }
                if(sExclude != null)
                {
                    // The exclusion names are compared case-sensitively and exactly with the
                    // describe names; each name found is appended once.
                    DescribeSObjectResult result3 = m_binding.describeSObject(newTable);
                    for (int i = 0; i < sExclude.Length; i++)
                    {
                        bool fFound = false;
                        for (int j=0; j < result3.fields.GetLength(0); j++)
                        {
                            if(sExclude[i] == result3.fields[j].name)
                            {
                                m_sConduitFields += ", " + sExclude[i];
                                fFound = true;
                            }
                        }
                        if(fFound == false)
                            LogWrite("Excluding Field: " + sExclude[i]);
                    }
                }
                // Tasks are limited to the user's own when OwnerId exists; with filter 1 they are
                // also limited to open tasks. Example: OwnerId present and filter 1 give " where
                // OwnerId = '<user>' AND IsClosed=FALSE".
                if (cType == 'T')
                {
                    sWhere = "";
                    if(fOwnerIdSupported == true)
                        sWhere = " where OwnerId = '" + m_sUserId + "'";
                    if (m_iOwnerFilter == 1)
                    {
                        if (sWhere.Length > 0)
                            sWhere += " AND IsClosed=FALSE";
                        else
                            sWhere = " where IsClosed=FALSE";
                    }
                }
                else if ((cType == 'A' || cType == 'C') && m_iOwnerFilter != 0)  // contact or account, and an owner filter has been specified
                {
                    // Reached only for Account with filter 1; Contact with any nonzero filter, and
                    // Account with another value, leave sWhere null and query every record.
                    if (cType == 'C' && m_iOwnerFilter == 1)
                    {
                        // tasks - you have no option but to use owner
                        //         account - if setting is my accounts, query account team
                        if(fOwnerIdSupported == true)
                            sWhere = " where OwnerId != '" + m_sUserId + "' AND Id IN (SELECT AccountId FROM AccountTeamMember WHERE UserId = '" + m_sUserId + "')";
                        else
                            sWhere = " where Id IN (SELECT AccountId FROM AccountTeamMember WHERE UserId = '" + m_sUserId + "')";
                    }
                }
                else
                {
                    // Reached by Event, Opportunity, Note, and by Contact or Account when the
                    // filter is 0.
                    if(fOwnerIdSupported == true)
                        sWhere = " where OwnerId = '" + m_sUserId + "'";
                }
                if (sLastModified != null)
                {
                    // A null sWhere opens a new where clause; otherwise the since-time is joined
                    // with AND.
                    if (sWhere == null)
                        sWhere = " where ";
                    else
                        sWhere += " AND ";
                    // Inserted verbatim without quotes, so it must be a dateTime literal of the
                    // form GetServerTime returns.
                    sWhere += "LastModifiedDate > " + sLastModified;
                }
                // Example for accounts with filter 0: "select Id, LastModifiedDate, <text fields>
                // from Account where OwnerId = '<user>'".
                string query = "select " + m_sConduitFields + " from " + newTable + sWhere;



                LogWrite("Using Query: " + query);
                // Only the first page is returned here; size is the total count across all pages.
                m_qRecordCollection = m_binding.query(query);
                m_iRecordCount = m_qRecordCollection.size;
                if (m_iRecordCount > 0)
                    LogWrite(m_iRecordCount + " total " + newTable + " records found");
                else
                    LogWrite("No " + newTable + " records found");

                if (cType == 'D' && sLastModified != null)
                {

                    // Parses the since-time text and asks for deletions from then until the
                    // present moment in UTC.
                    DateTime startDatetime = DateTime.Parse(sLastModified);
                    DateTime endDatetime = DateTime.UtcNow;
                    m_deletedRecords = m_binding.getDeleted(newTable, startDatetime, endDatetime);
                    // deletedRecords is null when nothing was deleted, so the count is logged only
                    // when there is some.
                    if (m_deletedRecords.deletedRecords != null)
                        LogWrite(m_deletedRecords.deletedRecords.GetLength(0) + " Deleted Records");
                }

            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL OpenConduit('" + cType + "')");
                ErrorLogWrite(e.Message, e);
                // Opportunity failures are logged but shown to no one; the method still returns
                // false.
                if (cType != 'O')
                    MessageBox.Show(e.Message,
                                    "SalesForce Query failed",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Runs a count() query per letter in sConduits with the given since-time and returns true
        /// at the first table that has changes. Example: "AC" with no changed contacts and three
        /// changed accounts stops after Account and returns true; false comes back only when every
        /// listed table counts zero.
        /// </summary>
        public bool IsUpdated(
            string sConduits,
            string sDateTime)
        {
            bool fIsUpdated = false;

            m_binding.QueryOptionsValue = new QueryOptions();
            m_binding.QueryOptionsValue.batchSize = 250;	        // retrieve this many records a batch
            m_binding.QueryOptionsValue.batchSizeSpecified = true;	// just for good luck

            string table = null;
            char[] caConduits = sConduits.ToCharArray();

            // The loop stops as soon as one table reports a change, so later letters are not
            // queried.
            for (int iLoop = 0; iLoop < caConduits.Length && fIsUpdated == false; iLoop++)
            {
                switch (caConduits[iLoop])
                {
                    case 'A':
                        table = "Contact";
                        break;

                    case 'C':
                        table = "Account";
                        break;

                    case 'D':
                        table = "Event";
                        break;

                    case 'T':
                        table = "Task";
                        break;

                    case 'O':
                        table = "Opportunity";
                        break;
                    case 'M':
                        table = "Note";
                        break;
                }

	        try
	        {
                // sDateTime is spliced in verbatim, so it must be a query dateTime literal like
                // the one GetServerTime returns.
                string query = "select count() from " + table + " where LastModifiedDate > " + sDateTime;
                // For a count() query the result carries no records; size holds the count.
                m_qRecordCollection = m_binding.query(query);

                LogWrite(m_qRecordCollection.size + " " + table + " modified after " + sDateTime);
                if (m_qRecordCollection.size > 0)
                    fIsUpdated = true;

	        }
            catch (Exception e)
	        {
                LogWrite("Exception: DLL IsUpdated('" + sConduits + "')");
                ErrorLogWrite(e.Message, e);
                // A query error returns true, so that the caller synchronises and meets the error there.
                return true;
	        }
            }

            return fIsUpdated;
        }

        /// <summary>
        /// Returns the select list of the last OpenConduit after OwnerId removal and added fields,
        /// or null before any OpenConduit; always true.
        /// </summary>
        public bool GetFieldList(out string sFields)
        {
            sFields = m_sConduitFields;

            return true;
        }

        /// <summary>
        /// Only stored; it takes effect at the next OpenConduit.
        /// </summary>
        public bool SetFilter(int iOwnerFilter)
        {
            m_iOwnerFilter = iOwnerFilter;
            return true;
        }

        /// <summary>
        /// 'C' describes Account and any other letter describes Contact. Exceptions from
        /// describeSObject are not caught here, so they reach the caller.
        /// </summary>
        public bool GetFields(
            char cType,
            out string sFields)
        {
            sFields = "";

            DescribeSObjectResult result = null;

            if (cType == 'C') // account
            {
                result = m_binding.describeSObject("Account");
            }
            else  // everything else from an account can go here
            {
                result = m_binding.describeSObject("Contact");
            }

            for (int i = 0; i < result.fields.GetLength(0); i++)
            {
                fieldType ft = result.fields[i].type;
                switch (ft)
                {
                        // text fields
                    case fieldType.@string:
                    case fieldType.textarea:
                    case fieldType.phone:
                    case fieldType.email:
                    case fieldType.url:
                    {
                            // Each name is followed by a tab, the last one too, e.g.
                            // "Name\tPhone\t".
                            sFields += result.fields[i].name + "\t";
                    }
                    break;

                    default:
                    break;
                }
            }

            return true;
        }


        /// <summary>
        /// Returns the rows of the current page; true means more pages were fetched and the caller
        /// must call again, while false marks the last page or an error. Assuming the server keeps
        /// the batch size of 250, a query with 600 matches gives three calls returning 250, 250 and
        /// 100 rows, the first two returning true; the third also carries any event deletions.
        /// </summary>
        public bool GetRecordsAsString(out string sRecords)
        {
            sRecords = "";
            int i = 0;
            LogWrite("m_iRecordCount = " + m_iRecordCount);
            LogWrite("m_qRecordCollection size = " + m_qRecordCollection.size);
            // records is null when the query matched nothing; the loop is skipped and the deletion
            // step still runs.
            if (m_qRecordCollection.records != null)
            {
                LogWrite("records.Length = " + m_qRecordCollection.records.Length);

                try
                {
                    for (i = 0; i < m_qRecordCollection.records.Length; i++)
                    {
                        sObject record = m_qRecordCollection.records[i];
                        LogWrite("ID: " + record.Id);

                        // each field we need to write delimited by a TAB. TAB's within string fields
                        // should be changed to '\x06' so we aren't messed up terribly

                        for (int j = 0; j < record.Any.Length; j++)
                        {
                            // Each field value ends with a tab, so a row of two values "a=b" and
                            // "x" becomes "a", the 0x05 marker, "b", a tab, "x", a tab, then CRLF.
                            sRecords += EncodeString(record.Any[j].InnerText) + "\t";
                        }

                        sRecords += "\r\n";               // write the record delimiter
                    }
                }
                catch (Exception e)
                {
                    LogWrite("Exception: GetRecordsAsString() outer loop");
                    // i is the index of the record that failed, which locates the bad row in the
                    // log.
                    LogWrite("i = " + i);
                    ErrorLogWrite(e.Message, e);
                    return false;
                }
            }
            else
                LogWrite("GetRecordsAsString() skipping loop since records is NULL");
            LogWrite("GetRecordsAsString() retrieved " + i + " records of size " + sRecords.Length);

            // The next page is fetched before returning, so this call's text holds the old page
            // and the next call reads the new one.
            if (m_qRecordCollection.done == false)
            {
                m_qRecordCollection = m_binding.queryMore(m_qRecordCollection.queryLocator);

                m_iRecordCount -= m_qRecordCollection.records.Length;

                LogWrite("GetRecordsAsString() more records = true");
                return true;
            }


            // Add the deleted records at the end
            if (m_deletedRecords != null)
            {
                int iCount = 0;
                if(m_deletedRecords.deletedRecords != null)
                    iCount = m_deletedRecords.deletedRecords.GetLength(0);
                for (i = 0; i < iCount; i++)
                {
                    sRecords += m_deletedRecords.deletedRecords[i].id + "\r\n";              // write the record delimiter
                }
                // Cleared so a further call does not send the same deletions twice.
                m_deletedRecords = null;

            }

            LogWrite("GetRecordsAsString() END");
            return false;
        }


        /// <summary>
        /// Each line of sPost starts with Add, Update or Delete followed by tab-separated parts.
        /// The three counts must equal the number of lines with each prefix, since the arrays are
        /// sized from them.
        /// </summary>
        public bool UpdateData(
            string sPost,
            int iCreateCount,
            int iUpdateCount,
            int iDeleteCount,
            out string sIds)
        {
            string[] saCreateRecords = new string[iCreateCount];
            string[] saUpdateRecords = new string[iUpdateCount];
            string[] saDeleteRecords = new string[iDeleteCount];

            int iCreate = 0, iUpdate = 0, iDelete = 0;

            // Normalising CRLF to LF lets the split on '\n' leave no '\r' at the end of a line's
            // last field.
            sPost = sPost.Replace("\r\n", "\n");

            char[] cRecordDelimiter = { '\n' };
            string[] saRecords = sPost.Split(cRecordDelimiter);
            int iRecords = saRecords.Length;

            for (int i = 0; i < iRecords; i++)
            {
                // A line with any other start, including the empty piece after a final newline, is
                // ignored.
                if (saRecords[i].StartsWith("Add"))
                {
                    saCreateRecords[iCreate] = saRecords[i];
                    iCreate++;
                }
                else if (saRecords[i].StartsWith("Update"))
                {
                    saUpdateRecords[iUpdate] = saRecords[i];
                    iUpdate++;
                }
                else if (saRecords[i].StartsWith("Delete"))
                {
                    saDeleteRecords[iDelete] = saRecords[i];
                    iDelete++;
                }
            }

            // The && order runs create, then update, then delete, and a failure stops the later
            // steps. CreateRecords always runs first, which is what assigns sIds.
            return (
                CreateRecords(saCreateRecords, out sIds) &&
                UpdateRecords(saUpdateRecords) &&
                DeleteRecords(saDeleteRecords)
            );
        }

        /// <summary>
        /// Each line is "Add\t&lt;type&gt;\t&lt;caller key&gt;\tName=Value...". The caller key
        /// comes back in sIds with the new Id or "Error", one line per record, so callers can map
        /// their rows to server ids. Records are sent in batches of at most 200.
        /// </summary>
        public bool CreateRecords(
            string[] saCreateRecords,
            out string sIds)
        {
            sIds = "";

            int iCreateCount = saCreateRecords.Length;
            string[] saIds = new string[iCreateCount];

            LogWrite("CreateRecords() saving " + iCreateCount + " records");
            int iLoop = 0;
            int iSaveCount = 0;
            int iBase = 0;
            for (; iLoop < iCreateCount; iLoop++)
            {
                // begin new create array
                if (iLoop == 0)
                {
                    if (iCreateCount > 200)
                        m_soaCreateRecords = new sObject[200];
                    else
                        m_soaCreateRecords = new sObject[iCreateCount];
                }

                char[] cDelimiter = { '\t' };
                // iBase is the count of records already sent, so iBase + iLoop is the position in
                // the full input.
                string[] saThisRecord = saCreateRecords[iBase + iLoop].Split(cDelimiter);
                // The key and a tab go in first; the save results below append the Id or "Error"
                // to the same entry.
                saIds[iBase + iLoop] = saThisRecord[2] + "\t";
                m_soaCreateRecords[iLoop] = CreateStringToObject(saThisRecord);

                // save the last batch
                if (iLoop == 199 || iLoop == iCreateCount - 1)
                {
                    try
                    {
                        SaveResult[] results = m_binding.create(m_soaCreateRecords);

                        LogWrite("SaveResults length=" + results.Length);

                        for (int j = 0; j < results.Length; j++)
                        {
                            if (results[j].success)
                            {
                                LogWrite("Added record, Id=" + results[j].id);
                                // Results come back in send order, and iSaveCount runs on across
                                // batches, so it points at the same entry that iBase + iLoop
                                // filled.
                                saIds[iSaveCount] += results[j].id;
                            }
                            else
                            {
                                // Only the word "Error" reaches the caller; status codes and
                                // messages are written to the log alone.
                                saIds[iSaveCount] += "Error";
                                for (int k = 0; k < results[j].errors.Length; k++)
                                {
                                    Error err = results[j].errors[k];
                                    LogWrite("Errors were found on item " + k);
                                    LogWrite("Error code is: " + err.statusCode.ToString());
                                    LogWrite("Error message: " + err.message);
                                }
                            }
                            iSaveCount++;
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrite("Exception: DLL CreateRecords()");
                        ErrorLogWrite(e.Message, e);
                        MessageBox.Show(e.Message,
                                        "SalesForce UpdateData failed",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                        return false;
                    }

                    // Shrinks the count to what is left, moves the base past the sent batch, and
                    // sets iLoop to -1 so the increment brings it to 0 and the next batch array is
                    // allocated.
                    iCreateCount = iCreateCount - (iLoop + 1);
                    iBase += iLoop + 1;
                    iLoop = -1;

                }
            }

            // Each entry becomes one CRLF-separated line, "<key>\t<Id>" or "<key>\tError".
            sIds = String.Join("\r\n", saIds);
            return true;
        }

        /// <summary>
        /// Each line is "Update\t&lt;type&gt;\t&lt;Id&gt;\tName=Value..."; a field with an empty
        /// value is cleared on the server. Uses the same 200-record batching as CreateRecords;
        /// failed records are only logged, and false is returned only when the call itself throws.
        /// </summary>
        public bool UpdateRecords(string[] saUpdateRecords)
        {
            int iUpdateCount = saUpdateRecords.Length;

            int iLoop = 0;
            int iBase = 0;
            for (; iLoop < iUpdateCount; iLoop++)
            {
                // begin new update array
                if (iLoop == 0)
                {
                    if (iUpdateCount > 200)
                        m_soaUpdateRecords = new sObject[200];
                    else
                        m_soaUpdateRecords = new sObject[iUpdateCount];
                }

                char[] cDelimiter = { '\t' };
                string[] saThisRecord = saUpdateRecords[iBase + iLoop].Split(cDelimiter);
                m_soaUpdateRecords[iLoop] = UpdateStringToObject(saThisRecord);

                // save the last batch
                if (iLoop == 199 || iLoop == iUpdateCount - 1)
                {
                    try
                    {
                        SaveResult[] results = m_binding.update(m_soaUpdateRecords);
                        for (int i = 0; i < results.Length; i++)
                        {
                            if (results[i].success == false)
                            {
                                LogWrite("Item " + i + " had an error updating.");
                                // Only the first error of each failed record is logged.
                                LogWrite("The error reported was: " +
                                    results[i].errors[0].message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrite("Exception: DLL UpdateRecords()");
                        ErrorLogWrite(e.Message, e);
                        MessageBox.Show(e.Message,
                                        "SalesForce UpdateData failed",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                        return false;
                    }

                    iUpdateCount = iUpdateCount - (iLoop + 1);
                    iBase += iLoop + 1;
                    iLoop = -1;

                }
            }
            return true;
        }

        /// <summary>
        /// Each line is "Delete\t&lt;Id&gt;", with the id in the second part, unlike Add and Update
        /// where the second part is the type. Batching and error handling follow UpdateRecords.
        /// </summary>
        public bool DeleteRecords(string[] saDeleteRecords)
        {
            int iDeleteCount = saDeleteRecords.Length;

            int iLoop = 0;
            int iBase = 0;
            for (; iLoop < iDeleteCount; iLoop++)
            {
                // begin new delete array
                if (iLoop == 0)
                {
                    if (iDeleteCount > 200)
                        m_saDeleteRecords = new string[200];
                    else
                        m_saDeleteRecords = new string[iDeleteCount];
                }

                char[] cDelimiter = { '\t' };
                string[] saThisRecord = saDeleteRecords[iBase + iLoop].Split(cDelimiter);

                // Only the id is kept; any further parts of the line are ignored.
                m_saDeleteRecords[iLoop] = saThisRecord[1];

                // save the last batch
                if (iLoop == 199 || iLoop == iDeleteCount - 1)
                {
                    try
                    {
                        DeleteResult[] results = m_binding.delete(m_saDeleteRecords);
                        for (int i = 0; i < results.Length; i++)
                        {
                            if (results[i].success == false)
                            {
                                LogWrite("Couldn't delete " + results[i].id + 
                                    " because: " + results[i].errors[0].message);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        LogWrite("Exception: DLL DeleteRecords()");
                        ErrorLogWrite(e.Message, e);
                        MessageBox.Show(e.Message,
                                        "SalesForce DeleteRecords failed",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                        return false;
                    }

                    iDeleteCount = iDeleteCount - (iLoop + 1);
                    iBase += iLoop + 1;
                    iLoop = -1;

                }
            }
            return true;
        }

        public bool GetServerTime(out string sDateTime)
        {
            sDateTime = "";

            try
            {
                // The server's clock, not the local one, is used for the since-time. Formatting
                // with the invariant culture keeps digits and separators unchanged by local
                // settings, and fractional seconds are dropped.
                GetServerTimestampResult gstr = m_binding.getServerTimestamp();
                // A dateTime literal that the query language accepts (UTC, whole seconds), for the
                // next since-time comparison.
                sDateTime = gstr.timestamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                LogWrite("Exception: DLL GetServerTime()");
                ErrorLogWrite(e.Message, e);
                MessageBox.Show(e.Message,
                                "SalesForce GetServerTime failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Inverse of DecodeString; without it a tab or newline inside a value would split the
        /// caller's fields or rows.
        /// </summary>
        private string EncodeString(string sValue)
        {
            // odd characters are allowed, but tab, newline, record, and '=' need to be encoded
            sValue = sValue.Replace("=", "\x05");
            sValue = sValue.Replace("\t", "\x06");
            sValue = sValue.Replace("\n", "\x08");

            return sValue;
        }

        /// <summary>
        /// Applied to incoming values in CreateStringToObject and UpdateStringToObject.
        /// </summary>
        private string DecodeString(string sValue)
        {
            // 0x05 = '=' char
            // 0x06 = '\t' tab char
            // 0x08 = '\n' newline char

            sValue = sValue.Replace("\x05", "=");
            sValue = sValue.Replace("\x06", "\t");
            sValue = sValue.Replace("\x08", "\n");

            return sValue;
        }

        /// <summary>
        /// Opens, writes one line and closes the file each time, so no handle is kept between
        /// calls. An empty sLogLine truncates the file with CreateText and writes only the prefix.
        /// Lines look like "&lt;3&gt; (local time) Connect() Connected".
        /// </summary>
        private void LogWrite(string sLogLine)
        {
            if (m_sLogPath != "")
            {
                StreamWriter sw;
                if (sLogLine != "")	// open for append
                {
                    sw = File.AppendText(m_sLogPath);
                }
                else				// open for write -- creates a new file
                {
                    sw = File.CreateText(m_sLogPath);
                }

                string sNewLine = "<" + m_iLogLine + "> (" + DateTime.Now + ") " + sLogLine;
                sw.WriteLine(sNewLine);

                sw.Close();

                m_iLogLine++;
            }
        }

        /// <summary>
        /// Writes the upper-cased full exception type name, then a numbered line with the message,
        /// and finally logs "ERROR: See errorlog line N" in the main log; the stack trace is not
        /// written.
        /// </summary>
        private void ErrorLogWrite(string sLogLine, Exception e)
        {
            if (m_sErrorLogPath != "")
            {
                StreamWriter sw;
                if (sLogLine != "")	// open for append
                {
                    sw = File.AppendText(m_sErrorLogPath);
                }
                else				// open for write -- creates a new file
                {
                    sw = File.CreateText(m_sErrorLogPath);
                }

                string sTempName = e.GetType().FullName;
                sTempName = sTempName.ToUpper();
                sw.WriteLine("Encountered exception: " + sTempName);

                string sNewLine = "<" + m_iErrorLogLine + "> (" + DateTime.Now + ") " + sLogLine;
                sw.WriteLine(sNewLine);

                sw.Close();
                // Built before the counter rises, so the main log cites the number just written to
                // the error log.
                sLogLine = "ERROR: See errorlog line " + m_iErrorLogLine;
                m_iErrorLogLine++;
                LogWrite(sLogLine);
            }
        }

        /// <summary>
        /// Builds a new record from the split line: the type from part 1, and one XML element per
        /// "Name=Value" part from index 3 on; part 2 is the caller key and is not sent. Slots 0 to
        /// 2 of the element array are never filled.
        /// </summary>
        private sObject CreateStringToObject(string[] saRecord)
        {
            sObject sObject = new sObject();
            sObject.type = saRecord[1];

            int iRecordLength = saRecord.Length;
            XmlElement[] xmlElements = new XmlElement[iRecordLength];
            XmlDocument xmlDocument = new XmlDocument();

            for (int i = 3; i < iRecordLength; i++)
            {
                string sField = saRecord[i];
                // Splits at the first '=', so a value may contain '=' while a name may not.
                int iLoc = sField.IndexOf("=");
                xmlElements[i] = xmlDocument.CreateElement(
                    sField.Substring(0, iLoc));
                iLoc++;
                xmlElements[i].InnerText = DecodeString(
                    sField.Substring(iLoc));
            }
            sObject.Any = xmlElements;

            // leave the Id null in an 'add' scenario

            return sObject;
        }

        /// <summary>
        /// Like CreateStringToObject but also sets the Id from part 2. A part with an empty value,
        /// such as "Phone=", adds no element and puts the name into fieldsToNull, which asks the
        /// server to clear that field.
        /// </summary>
        private sObject UpdateStringToObject(string[] saRecord)
        {
            sObject sObject = new sObject();
            sObject.type = saRecord[1];
            sObject.Id = saRecord[2];

            int iRecordLength = saRecord.Length;
            XmlElement[] xmlElements = new XmlElement[iRecordLength];
            XmlDocument xmlDocument = new XmlDocument();
            ArrayList elementArray = new ArrayList();

            for (int i = 3; i < iRecordLength; i++)
            {
                string sField = saRecord[i];

                int iLoc = sField.IndexOf("=");

                string sName = sField.Substring(0, iLoc);
                iLoc++;

                string sValue = sField.Substring(iLoc);
                // An empty value means clear the field; a value that should keep its content must
                // be non-empty.
                if (sValue != "")
                {
                    xmlElements[i] = xmlDocument.CreateElement(sName);
                    xmlElements[i].InnerText = DecodeString(sValue);
                }
                else
                {
                    elementArray.Add(sName);
                }
            }
            sObject.Any = xmlElements;
            // Names collected for clearing are turned into the string array the binding expects;
            // with none, it is an empty array.
            sObject.fieldsToNull = (string[])elementArray.ToArray(typeof(string));

            return sObject;
        }
    }
}
