/*
 * Opens a SQL connection from the "SQLAzure" configuration string and tracks a Guid per open
 * connection, read from the session's CONTEXT_INFO. A state-change handler fills the shared
 * dictionary when a connection opens and removes the entry when it closes or breaks. SessionId
 * only reads that dictionary, so it works only after the Open event has fired.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
namespace AzureContextInfo
{
    class Program
    {
        static Dictionary<SqlConnection, Guid> _cache = new Dictionary<SqlConnection, Guid>();
        public static SqlConnection conn;
        static void Main(string[] args)
        {

           var connStringBuilder = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["SQLAzure"].ConnectionString);
            using (conn = new SqlConnection(connStringBuilder.ToString()))
            {
                // Subscribing before Open lets the Open event fill the dictionary before SessionId
                // is called.
                conn.StateChange += new StateChangeEventHandler(OnConnectionStateChange);
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {

                    Guid sessionId = SessionId(conn);
                    conn.Close();
                }
            }


        }


        public static Guid SessionId(SqlConnection conn)
        {
            // The indexer throws KeyNotFoundException when this connection has no entry.
            return _cache[conn];
        }

        public static void OnConnectionStateChange(object sender, StateChangeEventArgs e)
        {
            var conn = (SqlConnection)sender;

            switch (e.CurrentState)
            {
                case ConnectionState.Broken:
                    Console.WriteLine("Connection is broken...");
                    _cache.Remove(conn);
                    break;

                case ConnectionState.Closed:
                    Console.WriteLine("Connection is closed...");
                    _cache.Remove(conn);
                    break;

                case ConnectionState.Open:
                    Console.WriteLine("Connection is open...");
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT CONVERT(NVARCHAR(36), CONTEXT_INFO())";
                        // NVARCHAR(36) holds exactly the hyphenated Guid text form, such as
                        // 8-4-4-4-12 hex digits.
                        _cache[conn] = new Guid(cmd.ExecuteScalar().ToString());
                    }

                    break;
            }
        }



    }
}
