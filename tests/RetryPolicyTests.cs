/*
 * Checks that RetryPolicy stops after its retry count and that it does not retry an error outside
 * the transient list. It uses a direct SqlClient connection to a server that refuses the first two
 * logins.
 */
using System;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.SqlAzure;
using Microsoft.Practices.TransientFaultHandling;
using Xunit;

namespace AppFabricDemo.Tests
{
    public class RetryPolicyTests
    {
        [Fact]
        public void RetriesStopAtTheCountAndSkipNonTransientErrors()
        {
            var policy = new RetryPolicy<SqlAzureTransientErrorDetectionStrategy>(new Incremental(1, TimeSpan.Zero, TimeSpan.Zero));
            int retries = 0;
            policy.Retrying += (sender, e) => retries++;
            // Pooling and SqlClient's own connection retry are turned off, so each Open reaches
            // the server as one login attempt.
            string connectionString = "Data Source=127.0.0.1,1433;User ID=demo;Password=demo;Encrypt=False;Pooling=False;ConnectRetryCount=0";

            using (new Run("--busy 2"))
            using (var conn = new SqlConnection(connectionString))
            {
                // Attempt 1 fails with 40501, which is transient, and retry 1 is within the count
                // of 1, so Retrying fires. Attempt 2 fails, retry 2 is beyond the count, and the
                // exception propagates.
                Assert.Equal(40501, Assert.Throws<SqlException>(() => policy.ExecuteAction(() => conn.Open())).Number);
                Assert.Equal(1, retries);

                conn.Open();
                var missing = new SqlCommand("SELECT Color FROM Missing", conn);
                // Error 208 is not among 10053, 40197 and 40501, so it is thrown on the first
                // attempt and the retry counter stays at 1.
                Assert.Equal(208, Assert.Throws<SqlException>(() => policy.ExecuteAction(() => missing.ExecuteReader())).Number);
                Assert.Equal(1, retries);
            }
        }
    }
}
