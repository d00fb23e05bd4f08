// Stand-in for the Salesforce partner-API web-service client: the members of the binding that
// SForce.cs calls. It sends nothing over the network; every call is answered by the in-process org
// (Org.cs), and every call but login needs a session id that login issued.
using System;

namespace SForceWrapper.SForceAPI
{
    public class SforceService
    {
        public string Url = "https://login.salesforce.com/services/Soap/u/20.0";
        public CallOptions CallOptionsValue;
        public SessionHeader SessionHeaderValue;
        public QueryOptions QueryOptionsValue;

        // Runs a call for the user whose session the header carries, one call at a time.
        private T Call<T>(Func<Org, string, T> call)
        {
            Org org = Org.Instance;
            lock (org)
            {
                return call(org, org.UserOf(SessionHeaderValue));
            }
        }

        public LoginResult login(string username, string password)
        {
            Org org = Org.Instance;
            lock (org)
            {
                return org.Login(username, password, Url);
            }
        }

        public GetUserInfoResult getUserInfo()
        {
            return Call((org, sUserId) => new GetUserInfoResult { userId = sUserId });
        }

        public DescribeSObjectResult describeSObject(string sObjectType)
        {
            return Call((org, sUserId) => new DescribeSObjectResult { fields = org.Describe(sObjectType) });
        }

        public QueryResult query(string queryString)
        {
            int iBatchSize = QueryOptionsValue != null && QueryOptionsValue.batchSizeSpecified ? QueryOptionsValue.batchSize : 500;
            return Call((org, sUserId) => org.Query(queryString, iBatchSize));
        }

        public QueryResult queryMore(string queryLocator)
        {
            return Call((org, sUserId) => org.QueryMore(queryLocator));
        }

        public SaveResult[] create(sObject[] sObjects)
        {
            return Call((org, sUserId) => org.Save(sObjects, sUserId, true));
        }

        public SaveResult[] update(sObject[] sObjects)
        {
            return Call((org, sUserId) => org.Save(sObjects, sUserId, false));
        }

        public DeleteResult[] delete(string[] ids)
        {
            return Call((org, sUserId) => org.Delete(ids));
        }

        public GetDeletedResult getDeleted(string sObjectType, DateTime startDate, DateTime endDate)
        {
            return Call((org, sUserId) => org.GetDeleted(sObjectType, startDate, endDate));
        }

        public GetServerTimestampResult getServerTimestamp()
        {
            return Call((org, sUserId) => new GetServerTimestampResult { timestamp = DateTime.UtcNow });
        }
    }
}
