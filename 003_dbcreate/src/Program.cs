/*
 * Creates a database from a schema file and returns its ID as the process exit code. The argument
 * count selects the login mode: six arguments use integrated security, eight add a user and
 * password. An eShopDatabase is built with the chosen credentials, Create runs on the schema text,
 * and databaseID is parsed into the exit code. A wrong argument count or any failure gives 0.
 */
using System;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Windows.Forms;
using System.Diagnostics;

namespace dbcreate
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 6 && args.Length != 8)
            {
                Console.WriteLine("dbcreate.exe customername eshopname pin server dbname [user] [password] schema.xml");
                return 0;
            }

            bool integratedSecurity = (args.Length == 6);

            string customerName = args[0];
            string eShopName = args[1];
            string pin = args[2];
            string server = args[3];
            string dbName = args[4];
            // The schema path is always the last argument: index 5 with six arguments, index 7
            // with eight.
            string schema = integratedSecurity ? args[5] : args[7];

            string user = null;
            string password = null;

            if (!integratedSecurity)
            {
                user = args[5];
                password = args[6];
            }
            
            try
            {
                eShopDatabase db;

                if (integratedSecurity)
                {
                    db = new eShopDatabase(customerName, pin, eShopName, server, dbName);
                }
                else
                {
                    db = new eShopDatabase(customerName, pin, eShopName, server, dbName, user, password);
                }

                string schemaText = File.ReadAllText(schema);
                
                db.Create(schemaText);
                // A non-numeric databaseID makes Parse throw, which the catch turns into exit code
                // 0.
                return Int32.Parse(db.databaseID);
            }
            catch (Exception e)
            {
                // The modal box blocks until dismissed, so the event log entry is written only
                // afterwards.
                MessageBox.Show(e.Message);
                EventLog.WriteEntry("CDN e-Sklep 2.0", e.Message, EventLogEntryType.Error);
                return 0;
            }
            
        }
    }
}
