/*
 * Opens a database connection from the "SQLAzure" connection string. If opening throws a
 * SqlException, the code walks its errors and decodes each error numbered 40501 into console
 * lines. The decoder pulls an integer code from the message text and reads the throttle mode from
 * its two lowest bits. It then tests separate mild and excessive bits for CPU, log IO and log
 * space, so one code can print several lines.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using System.Text.RegularExpressions;


namespace DecodeAzureErrors
{
    class Program
    {
        static void Main(string[] args)
        {
            // The using block disposes the connection whether or not Open succeeds, and only a
            // SqlException from Open is caught.
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLAzure"].ConnectionString))
            {
                try
                {
                    conn.Open();
                }
                catch (SqlException ex)
                {
                    GetSqlErrors(ex);
                }
            }
        }


        public static void GetSqlErrors(SqlException sqlException)

        {
            // Errors with other numbers are skipped, so a failure with no 40501 entry prints
            // nothing.
            foreach (SqlError sqlError in sqlException.Errors)
            {
                // Error is due to Azure SQL DB. 
                if (sqlError.Number == 40501)
                {
                    DecodeReasonCodes(sqlError);
                }
            }
        }

        public static void DecodeReasonCodes(SqlError sqlError)
        {
            Match m = Regex.Match(sqlError.Message, @"Code: (?<errorcode>[\w:]+)");
            int errorcode = 0;

            // With no regex match the group value is empty, and a capture containing a colon is
            // not a plain integer; either way TryParse fails and the else branch reports it.
            if (int.TryParse(m.Groups["errorcode"].Value, out errorcode))
            {
                //Extract the Throttle Mode  first. The least 2 significant digits were used for the throttle severity
                string throttleMode = null;
                // For example, code 4098 (0x1002) gives 4098 & 3 = 2, "Reject all writes", and it
                // also sets the 0x1000 CPU bit tested below.
                switch (errorcode & 0x03)
                {
                    case 0:
                        throttleMode = "Allow all";
                        break;
                    case 1:
                        throttleMode = "Prevent data growth";
                        break;
                    case 2:
                        throttleMode = "Reject all writes";
                        break;
                    case 3:
                        throttleMode = "Reject all";
                        break;
                }

                if (!String.IsNullOrEmpty(throttleMode))
                    Console.WriteLine("Throttling mode : " + throttleMode);

                int CPU_EXCESSIVE_USAGE_MASK = 0x00100000;
                int CPU_USAGE_MASK = 0x00001000;

                // Each mask is tested on its own, so both the mild and the excessive line can
                // print for one resource.
                if ((errorcode & CPU_EXCESSIVE_USAGE_MASK) > 0)
                    Console.WriteLine("Resource code: Excessively used CPU");

                if ((errorcode & CPU_USAGE_MASK) > 0)
                    Console.WriteLine("Resource code: Mildy used CPU");

                int LOG_IO_EXCESSIVE_USAGE_MASK = 0x00040000;
                int LOG_IO_USAGE_MASK = 0x00000400;

                if ((errorcode & LOG_IO_EXCESSIVE_USAGE_MASK) > 0)
                    Console.WriteLine("Resource code: Excessively used Log IO");

                if ((errorcode & LOG_IO_USAGE_MASK) > 0)
                    Console.WriteLine("Resource code: Mildy used Log IO");

                int LOG_SPACE_EXCESSIVE_USAGE_MASK = 0x00020000;
                int LOG_SPACE_USAGE_MASK = 0x00000200;

                if ((errorcode & LOG_SPACE_EXCESSIVE_USAGE_MASK) > 0)
                    Console.WriteLine("Resource code: Excessively used temporary log space");

                if ((errorcode & LOG_SPACE_USAGE_MASK) > 0)
                    Console.WriteLine("Resource code: Mildy used temporary log space");
            }
            else
            {
                //if TryParse can't be resolved, report that no throttling error code was found.
                Console.WriteLine("Unable to get the throttling error code out of the error message.");
            }
        }
    }

}
