/*
 * Runs one parameterized query against the database named by the "SQLAzure" connection string and
 * retries on selected SQL errors. Main calls DoSomething, whose loop opens a new connection for
 * each attempt. On a SqlException it checks the configured retry limit and RetryLitmus, then
 * sleeps for a delay from ConnectionRetryWaitSeconds that doubles with each attempt. Rows are read
 * but discarded.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using System.Threading;
namespace AzureConnectionMgmt
{
    class Program
    {
        static void Main(string[] args)
        {
            DoSomething(42);
        }

        static void DoSomething(int companyId)
        {
            // The count starts at 1 and is incremented before the check. With ConnectionRetrys =
            // 3, the first failure makes it 2 and retries, and the second makes it 3 and rethrows,
            // so only two attempts run.
            int tryCount = 1;
            while (true)
            {
                SqlConnection connection =
                    new SqlConnection(
                        ConfigurationManager
                            .ConnectionStrings["SQLAzure"].ConnectionString);

                try
                {
                    connection.Open();
                    string commandText =
                            "SELECT Color FROM Source WHERE Id = @CompanyId";
                    SqlCommand command =
                        new SqlCommand(commandText, connection);
                    command.Parameters.AddWithValue("@CompanyId", companyId);
                    using (SqlDataReader reader =
                            command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                        }
                    }
                    return;
                }
                catch (SqlException ex)
                {
                    tryCount++;
                    int maxRetries =
                        int.Parse(ConfigurationManager
                            .AppSettings["ConnectionRetrys"]);
                    if (tryCount >= maxRetries) { throw; }
                    if (!RetryLitmus(ex)) { throw; }
                    Thread.Sleep(ConnectionRetryWaitSeconds(tryCount));
                }
                finally
                {
                    if (connection != null)
                    {
                        // The finally block runs on return, on rethrow and before each retry, so
                        // every attempt gets a new connection.
                        connection.Dispose();
                    }
                }
            }
        } 


        static int ConnectionRetryWaitSeconds(int attempt)
        {
            // The configured seconds become milliseconds for Thread.Sleep. For example, a base of
            // 2 with attempt 2 gives 2000 * 2^2 = 8000 ms.
            int waitSeconds =
                int.Parse(ConfigurationManager
                    .AppSettings["ConnectionRetryWaitSeconds"]) * 1000;
            waitSeconds = 
                waitSeconds * (int)Math.Pow(2, attempt);
            return waitSeconds;
        }

        static bool RetryLitmus(SqlException sqlException)
        {
            // Only these three error numbers allow a retry; every other number rethrows.
            switch (sqlException.Number)
            {
                
                case 10053: // A transport-level error has occurred
                case 40197: // Service error processing request
                case 40501: // Service busy
                    return true;
            }
            return false;
        }         
    }
}
