/*
 * Runs the built demo programs end to end against the SQL Server process that Run starts, then
 * checks their exit code, their printed output and the statements that server logged. The server's
 * arguments set up each case: the database script, a number of refused logins with --busy, an
 * error code with --code, or no script at all, so that tables are missing. Each test disposes its
 * Run, which kills the server before the next test starts.
 */
using System.Text.RegularExpressions;
using System.Linq;
using Xunit;

namespace AppFabricDemo.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// This is the query that AzureConnectionMgmt must send; tests look for it in the server
        /// log to tell whether it ran.
        /// </summary>
        const string Query002 = "SELECT Color FROM Source WHERE Id = @CompanyId";

        [Fact]
        public void ConnectionMgmtRunsItsQuery()
        {
            using (var standIn = new Run(Run.Script))
            {
                Assert.Equal(0, Run.Program("AzureConnectionMgmt", "AzureConnectionMgmt.dll").Code);
                Assert.Contains(Query002, standIn.Log);
            }
        }

        [Fact]
        public void ConnectionMgmtRetriesBusyUntilConnectionRetrysIsReached()
        {
            // One busy login must be retried through to success, while two must use up the
            // program's retries.
            using (new Run("--busy 1 " + Run.Script))
                Assert.Equal(0, Run.Program("AzureConnectionMgmt", "AzureConnectionMgmt.dll").Code);

            using (var standIn = new Run("--busy 2 " + Run.Script))
            {
                var run = Run.Program("AzureConnectionMgmt", "AzureConnectionMgmt.dll");
                Assert.NotEqual(0, run.Code);
                Assert.Contains("The service is currently busy", run.Output);
                // The program failed at login, so the query never reached the server.
                Assert.DoesNotContain(Query002, standIn.Log);
            }
        }

        [Fact]
        public void ConnectionMgmtThrowsANonTransientErrorAtOnce()
        {
            // An empty argument string loads no script, so the query fails on the missing Source
            // table.
            using (var standIn = new Run(""))
            {
                var run = Run.Program("AzureConnectionMgmt", "AzureConnectionMgmt.dll");
                Assert.NotEqual(0, run.Code);
                Assert.Contains("no such table: Source", run.Output);
                // A non-transient error must not be retried, so the query appears in the log
                // exactly once.
                Assert.Single(Regex.Matches(standIn.Log, Query002));
            }
        }

        [Fact]
        public void ContextInfoCachesTheSessionOnOpen()
        {
            using (new Run(""))
            {
                var run = Run.Program("AzureContextInfo", "AzureContextInfo.dll");
                Assert.Equal(0, run.Code);
                Assert.Equal("Connection is open...\nConnection is closed...\n", run.Output);
            }
        }

        [Fact]
        public void DecodeAzureErrorsDecodesTheThrottlingCode()
        {
            using (new Run("--busy 1 --code 4098"))
            {
                var run = Run.Program("DecodeAzureErrors", "DecodeAzureErrors.dll");
                Assert.Equal(0, run.Code);
                Assert.Equal("Throttling mode : Reject all writes\nResource code: Mildy used CPU\n", run.Output);
            }

            // Without --code, the busy message carries no code to decode.
            using (new Run("--busy 1"))
                Assert.Equal("Unable to get the throttling error code out of the error message.\n",
                    Run.Program("DecodeAzureErrors", "DecodeAzureErrors.dll").Output);
        }

        [Fact]
        public void ConnectionManagementWithPolicyObjectRetriesABusyLogin()
        {
            using (var standIn = new Run("--busy 1"))
            {
                var run = Run.Program("ConnectionManagementWithPolicyObject", "ConnectionManagementWithPolicyObject.dll");
                Assert.Equal(0, run.Code);
                // One refused login gives one retry, with a 1 second wait.
                Assert.Single(Regex.Matches(run.Output, "Retry - Count:"));
                Assert.Contains("Retry - Count:1, Delay:00:00:01, Exception:System.Data.SqlClient.SqlException", run.Output);
                Assert.Contains("from sys.objects where name = 'Application'", standIn.Log);
            }
        }

        [Fact]
        public void ConnectionMgmtWithLibraryWaitsLongerOnEachRetry()
        {
            using (var standIn = new Run("--busy 2"))
            {
                var run = Run.Program("ConnectionMgmtWithLibrary", "ConnectionMgmtWithLibrary.dll");
                Assert.Equal(0, run.Code);
                Assert.Contains("Retry - Count:1, Delay:00:00:01,", run.Output);
                // This matches the Incremental delay with a 1 s first wait and a 2 s increment:
                // retry 1 waits 1 + 0 = 1 s, and retry 2 waits 1 + 2 = 3 s.
                Assert.Contains("Retry - Count:2, Delay:00:00:03,", run.Output);
                Assert.Contains("from sys.objects where name = 'Application'", standIn.Log);
            }
        }

        /// <summary>What a lookup program printed after each prompt, once the short query that leads its input is refused.</summary>
        static string[] AnswersAfterShortQuery(string output, int prompts)
        {
            // Splitting on the prompt and skipping what came before the first prompt gives one
            // segment per prompt. The first segment holds the answer to the 4-character query
            // "2010", which must be refused.
            string[] answers = output.Split("Enter market query").Skip(1).ToArray();
            Assert.Equal(prompts + 1, answers.Length);
            Assert.Contains("A market query needs 18 characters.", answers[0]);
            return answers.Skip(1).ToArray();
        }

        [Fact]
        public void SimpleLookupDemo1FindsTheTripsOfAMarket()
        {
            using (new Run(Run.Script))
            {
                // The input has four lines after the short query, and the last one is empty. The
                // test expects "C" plus CHI to match both Chicago airports, and "A" plus ORD to
                // match only that airport.
                var run = Run.Program("SimpleLookupDemo1", "SimpleLookupDemo1.dll", "2010\n20101201CCHI  APHX\n20101201AORD  APHX\n20101201CPHX  ALAX\n\n");
                Assert.Equal(0, run.Code);
                string[] answers = AnswersAfterShortQuery(run.Output, 4);
                Assert.Contains("OriginAirport: MDW", answers[0]);
                Assert.Contains("3 record(s) found.", answers[0]);
                Assert.DoesNotContain("OriginAirport: MDW", answers[1]);
                Assert.Contains("2 record(s) found.", answers[1]);
                Assert.Contains("No results found.", answers[2]);
            }
        }

        [Fact]
        public void SimpleLookupDemo2ReadsTheDatabaseOnceThenTheCacheByTags()
        {
            using (var standIn = new Run(Run.Script))
            {
                var run = Run.Program("SimpleLookupDemo2", "SimpleLookupDemo2.dll", "2010\n20101201CCHI  APHX\n20101201CCHI  APHX\n20101201AORD  APHX\n20101201CPHX  ALAX\n\n");
                Assert.Equal(0, run.Code);
                string[] answers = AnswersAfterShortQuery(run.Output, 5);
                Assert.Contains("Cache miss.", answers[0]);
                Assert.Contains("Total Write Cache time", answers[0]);
                Assert.Contains("3 record(s) found.", answers[0]);
                Assert.Contains("Cache hit.", answers[1]);
                // The text of each returned object is cut before "Total", which drops the timing
                // lines that differ between runs, so the cached objects must print the same as the
                // ones read from the database.
                Assert.Equal(answers[0].Split("Object returned").Skip(1).Select(t => t.Split("Total")[0]), answers[1].Split("Object returned").Skip(1).Select(t => t.Split("Total")[0]));
                Assert.Contains("Cache hit.", answers[2]);
                // The ORD query is answered from the cache that the CHI query filled, and it is
                // narrowed to 2 trips.
                Assert.DoesNotContain("OriginAirport: MDW", answers[2]);
                Assert.Contains("2 record(s) found.", answers[2]);
                Assert.Contains("No results found in DB.", answers[3]);
                // Only the first CHI query and the PHX to LAX query reach the database.
                Assert.Equal(2, Regex.Matches(standIn.Log, "EXEC SelectFlightsByMarket").Count);
            }
        }
    }
}
