/*
 * Opens a SQL connection whose opening and command execution are retried on errors the SQL Azure
 * transient-error strategy recognizes, then reads the first matching row from sys.objects. One
 * retry policy is shared by the connection and the command, and its Retrying event logs each
 * attempt to the console.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.SqlAzure;
using Microsoft.Practices.TransientFaultHandling;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;

namespace ConnectionMgmtWithLibrary
{
    class Program
    {
        static void Main(string[] args)
        {
            // Up to 5 retries; the first waits 1 s and each later one waits 2 s longer, giving 1,
            // 3, 5, 7 and 9 s.
            var incremental = new Incremental(5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
            var retryPolicy = new RetryPolicy<SqlAzureTransientErrorDetectionStrategy>(incremental);
            retryPolicy.Retrying += (sender, args2) =>
                {
                    var msg = String.Format("Retry - Count:{0}, Delay:{1}, Exception:{2}", args2.CurrentRetryCount, args2.Delay, args2.LastException);
                    Console.WriteLine(msg, "Information");
                };

            // A missing "SQLAzure" entry makes the indexer return null, so this line throws.
            var connectionString = ConfigurationManager.ConnectionStrings["SQLAzure"].ConnectionString;
            using (var conn = new ReliableSqlConnection(connectionString, retryPolicy))
            {
                try
                {
                    conn.Open();
                    // conn.Current is the underlying SqlConnection, opened by the call above.
                    var cmd = new SqlCommand("select name, object_id from sys.objects where name = 'Application'", conn.Current);
                    using (var reader = conn.ExecuteCommand<IDataReader>(cmd, retryPolicy))
                    {
                        if (reader.Read())
                        {
                            var name = reader.GetString(reader.GetOrdinal("name"));
                            var object_id = reader.GetInt32(reader.GetOrdinal("object_id"));
                        }
                    }
                }
                catch (Exception)
                {
                    // A bare throw rethrows with the original stack trace.
                    throw;
                }
            }
        }
    }
}
