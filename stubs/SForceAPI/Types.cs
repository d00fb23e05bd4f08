// Stand-in: the partner-API types that SForce.cs uses, with only the members it reads or sets.
// The real ones come from the web-service client generated for Salesforce, which can't be had here.
using System;
using System.Xml;

namespace SForceWrapper.SForceAPI
{
    public class CallOptions
    {
        public string client;
    }

    public class SessionHeader
    {
        public string sessionId;
    }

    public class QueryOptions
    {
        public int batchSize;
        public bool batchSizeSpecified;
    }

    public class LoginResult
    {
        public string sessionId;
        public string serverUrl;
    }

    public class GetUserInfoResult
    {
        public string userId;
    }

    public enum fieldType
    {
        /// <summary>
        /// The partner API's fieldType also has values such as double, base64 and time, which this
        /// stub leaves out.
        /// </summary>
        @string, textarea, phone, email, url, id, reference, boolean, date, datetime, picklist, currency, percent, @int
    }

    public class Field
    {
        public string name;
        public fieldType type;
    }

    public class DescribeSObjectResult
    {
        public Field[] fields;
    }

    public class sObject
    {
        public string type;
        public string Id;
        public XmlElement[] Any;
        public string[] fieldsToNull;
    }

    public class QueryResult
    {
        public int size;
        public sObject[] records;
        public bool done;
        public string queryLocator;
    }

    public enum StatusCode
    {
        /// <summary>
        /// The partner API's StatusCode has many more codes than these three.
        /// </summary>
        INVALID_TYPE, INVALID_FIELD, INVALID_ID_FIELD
    }

    public class Error
    {
        public StatusCode statusCode;
        public string message;
    }

    public class SaveResult
    {
        public bool success;
        public string id;
        public Error[] errors;
    }

    public class DeleteResult
    {
        public bool success;
        public string id;
        public Error[] errors;
    }

    public class DeletedRecord
    {
        public string id;
    }

    public class GetDeletedResult
    {
        public DeletedRecord[] deletedRecords;
    }

    public class GetServerTimestampResult
    {
        public DateTime timestamp;
    }
}
