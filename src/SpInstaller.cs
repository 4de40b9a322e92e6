/*
 * Probes SQL Server instances for product databases and the latest release recorded in each.
 * GetSQLList splits a server list and calls GetDBList once per name with SQL authentication. It
 * keeps the names whose result does not start with "Error (". GetDBList opens one connection to find
 * matching databases by the logical name of their primary file, then opens a connection per
 * database to read its newest release. BuildConnectionString builds every connection string from
 * the same server and credentials.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Security.Principal;

namespace GarsaVio
{
    public class SpInstaller
    {
        //Takes list of SQL servers and returns list of those that succeeded
        public string GetSQLList(string SQLList, string SQLUser, string SQLPassword)
        {
            
            // Adjacent separators yield empty entries, which are passed on like any other name.
            string[] SQLServers = SQLList.Split(new char[] { ' ', ',', '\t' });
            string strOut = "";
            foreach (string strServer in SQLServers)
            {
                // Passing "1" selects SQL authentication with the given user and password.
                string strResult = GetDBList(strServer, SQLUser, SQLPassword, "1");
                if (!strResult.StartsWith("Error ("))
                {
                    // Prepending reverses the order: "A,B" becomes "B,A," and then "B,A" once the
                    // trailing comma is cut.
                    strOut = strServer + "," + strOut;
                }
            }
           if (strOut.EndsWith(",")){
               strOut = strOut.Substring(0, strOut.Length - 1);
           }
           return strOut;
        }
        
        //Gets list of TalkWare and Call Director databases
        //and their releases from a sql server
        public string GetDBList(string SQLServer, string SQLUser, string SQLPassword, string SQLTrusted)
        {
            string SQLTrustedY = "True";
            // Only "1" turns integrated security off; any other value connects as the current
            // Windows identity.
            if (SQLTrusted.Equals("1")) SQLTrustedY = "False";
            
            SqlConnection mycon = new SqlConnection(BuildConnectionString(SQLServer, SQLUser, SQLPassword, SQLTrustedY.Equals("True"), null));
            try
            {
                mycon.Open();
            }
            catch (Exception ex) 
            {
                // A timed-out first attempt is retried once; any other failure returns an error.
                if (ex.Message.Contains("Timeout "))
                {
                    try
                    { mycon.Open(); }
                    catch (Exception ex2)
                    {
                        return "Error (Open) - " + ex2.Message;
                    }
                }
                else return "Error (Open) - " + ex.Message;
            }
            SqlCommand mycom = new SqlCommand();
            try
            {
                mycom.Connection = mycon;
            }
            catch (Exception ex)
            {
                return "Error (Connection) - " + ex.Message;
            }

            mycom.CommandType = System.Data.CommandType.Text;
            // Matches databases whose primary data file (fileid 1) has a logical name starting
            // with ADV2 or TalkWare, sorted by database name.
            mycom.CommandText = "SELECT a.name FROM master..sysdatabases a INNER JOIN master..sysaltfiles b ON a.dbid = b.dbid WHERE b.fileid = 1 AND (LEFT(b.name, 4) = 'ADV2' OR LEFT(b.name, 8) = 'TalkWare') ORDER BY a.name";

            SqlDataReader myread;
            try
            {
                myread = mycom.ExecuteReader();
            }
            catch (Exception ex)
            {
                mycon.Close();
                return "Error (Execute Reader) - " + ex.Message;
            }

            string[] sDB = new string[500];
            int DBCount = 0;
            while (myread.Read())
            {
                sDB[DBCount] = myread.GetString(0);
                DBCount = DBCount + 1;
            }
            mycon.Close();

            if (DBCount > 0)
            {
                try
                {
                    string SQLReleases = "";
                    for (int i = 0; i < DBCount; i++)
                    {
                        // Setting the initial catalog makes the unqualified AA_Release refer to
                        // the table in that database.
                        using SqlConnection SQLCon2 = new SqlConnection(BuildConnectionString(SQLServer, SQLUser, SQLPassword, SQLTrustedY.Equals("True"), sDB[i]));
                        SQLCon2.Open();
                        SqlCommand SQLCom2 = new SqlCommand();
                        SQLCom2.Connection = SQLCon2;
                        SQLCom2.CommandType = System.Data.CommandType.Text;
                        SQLCom2.CommandText = "SELECT TOP 1 Release FROM AA_Release ORDER BY Date_Updated DESC";
                        using SqlDataReader SQLDR2 = SQLCom2.ExecuteReader();
                        while (SQLDR2.Read())
                        {
                            // Each row adds name;release|, for example DB1;5.1| then DB2;5.2|.
                            SQLReleases = SQLReleases + sDB[i] + ";" + SQLDR2.GetString(0) + "|";
                        }
                    }
                    // Drops the final '|', giving DB1;5.1|DB2;5.2. If no database yielded a row,
                    // the length is -1, Substring throws, and the catch returns its error text.
                    return SQLReleases.Substring(0, SQLReleases.Length - 1);
                }
                catch (Exception ex)
                {
                    return "Error (SQL Server) - " + ex.Message;
                }
            }
            else
            {
                return "";
            }
        }

        private static string BuildConnectionString(string server, string user, string password, bool integrated, string database)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server ?? "";
            builder.UserID = user ?? "";
            builder.Password = password ?? "";
            builder.IntegratedSecurity = integrated;
            // Without a catalog the connection opens in the login's default database; the database
            // query names master explicitly.
            if (database != null) builder.InitialCatalog = database;
            return builder.ConnectionString;
        }

    }
}
