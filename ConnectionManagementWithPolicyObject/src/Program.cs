using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.SqlAzure;
using Microsoft.Practices.TransientFaultHandling;

namespace ConnectionManagementWithPolicyObject
{
    /// <summary>
    /// Console sample that opens a SQL connection and runs one catalog query, retrying passing
    /// faults with a configured policy.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Create the RetryManager instance from the EnterpriseLibraryContainer.
            RetryManager retryManager =
                                EnterpriseLibraryContainer.Current.GetInstance<RetryManager>();

            // Get the retry policy by name from the RetryManager.
            var retryPolicy = retryManager.GetRetryPolicy<SqlAzureTransientErrorDetectionStrategy>("Incremental Retry Strategy");

            // Set up the event handlers to track retry attempts.
            retryPolicy.Retrying += (sender, args2) =>
            {
                var msg = String.Format("Retry - Count:{0}, Delay:{1}, Exception:{2}", args2.CurrentRetryCount, args2.Delay, args2.LastException);
                Console.WriteLine(msg, "Information");
            };

            // Open a SqlConnection and then execute a SQL query:
            // --------------------------------------------------
            // 1) We use the retry policy from configuration because we have not yet set a policy on the statement.

            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLAzure"].ConnectionString))
            {
                // Opening is retried under retryPolicy, so each retry shows its count, delay and
                // exception on the console.
                conn.OpenWithRetry(retryPolicy);

                SqlCommand sql = new SqlCommand(
                    "select name, object_id from sys.objects where name = 'Application'", conn);

                // The Retrying handler is attached only to retryPolicy, so retries made for this
                // reader under the configured default are not printed.
                using (IDataReader reader = sql.ExecuteReaderWithRetry())
                {
                    // Only the first matching row is read; if no object matches, nothing is read
                    // and no error is raised.
                    if (reader.Read())
                    {
                        string name = reader.GetString(reader.GetOrdinal("name"));
                        int id = reader.GetInt32(reader.GetOrdinal("object_id"));
                    }
                }
            }
        }
    }
}
