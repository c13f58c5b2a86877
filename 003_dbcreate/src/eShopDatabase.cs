/*
 * Creates a SQL Server database for one shop through SMO and keeps its structure in line with an
 * XML description. Each constructor first registers the shop through a procedure in the
 * configuration database to get an id. It then points the server, database and connection-string
 * state at a database named from that id. Create or Update parses the XML and applies roles,
 * users, schemas, tables (columns, triggers, indexes, then foreign keys), stored procedures and
 * functions in that order; the helpers share the action mode and the collected role and schema
 * names through fields. LoadDictionary fills tables with rows from a second XML document, and
 * Clone copies the database by backup and restore. Progress and failures go to a timestamped
 * in-memory log, which SaveLog writes out; SaveSqlScript writes the table scripts.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SqlServer.Management.Smo;
using System.IO;

namespace dbcreate
{
    public class eShopDatabase
    {

        #region variables definitions

        /// <summary>
        /// Registration inputs, stored by DodajSklep alongside the id it receives.
        /// </summary>
        private string eshopName;

        private string customerName;

        private string customerPIN;

        /// <summary>
        /// Id returned by the registration procedure, used as the suffix of the shop database name;
        /// it stays null if the procedure returns no rows, which gives a name ending in "_".
        /// </summary>
        public string databaseID;

        private string serverName;

        /// <summary>
        /// Holds the configuration database name while DodajSklep runs, then the shop database name
        /// for every later call.
        /// </summary>
        private string databaseName;

        /// <summary>
        /// SMO server object; each constructor replaces the one DodajSklep built for the
        /// configuration database.
        /// </summary>
        private Server server;

        /// <summary>
        /// SMO handle to the shop database, or null when no database of that name existed at
        /// construction; Create builds it in that case, and most other methods use it without a
        /// null check.
        /// </summary>
        private Database database;

        /// <summary>
        /// Mode of the current UpdateDataBase run, read by every helper: only Update drops existing
        /// foreign keys up front and drops objects that the XML leaves out.
        /// </summary>
        DatabaseAction databaseAction;

        /// <summary>
        /// Source of the ConnectionString property, which LoadDictionary opens with ADO.NET rather
        /// than SMO.
        /// </summary>
        SqlConnectionStringBuilder connStringBuilder;

        /// <summary>
        /// Names of schemas listed in the XML; tables, procedures and functions in these schemas
        /// are the only ones considered for dropping. The set grows across calls on one instance
        /// and is never cleared.
        /// </summary>
        StringCollection schemas = new StringCollection();

        /// <summary>
        /// Names of roles listed in the XML, each granted Execute on stored procedures as they are
        /// created; like schemas it grows across calls.
        /// </summary>
        StringCollection roles = new StringCollection();

        /// <summary>
        /// Accumulates the T-SQL script of each processed table, each followed by GO, for
        /// SaveSqlScript.
        /// </summary>
        StringWriter sqlScript;

        /// <summary>
        /// Receives every ToLog line; exposed by Log and written out by SaveLog.
        /// </summary>
        StringWriter log = new StringWriter();

        /// <summary>
        /// Scripting settings used when each table is scripted into sqlScript, with constraints,
        /// indexes, triggers and headers included.
        /// </summary>
        ScriptingOptions scriptOptions;

        #endregion

        /// <summary>
        /// Registers the shop with SQL authentication, then reconnects with the same credentials
        /// and targets the shop database; a registration error propagates, so no instance is
        /// returned.
        /// </summary>
        public eShopDatabase(string customerName, string customerPIN, string eshopName, string serverName, string databaseName, string username, string password)
        {

            // Runs first because the database name built below needs the id it sets; it also
            // overwrites server, database and connStringBuilder, which the following lines
            // replace.
            DodajSklep(customerName, customerPIN, eshopName, serverName, username, password);

            // A fresh builder with no initial catalog yet, so the SMO connection below opens the
            // login's default database rather than the shop database.
            connStringBuilder = new SqlConnectionStringBuilder();

            connStringBuilder.DataSource = serverName;

            connStringBuilder.UserID = username;

            connStringBuilder.Password = password;

            connStringBuilder.IntegratedSecurity = false;

            this.serverName = serverName;

            // The shop database name is the given base name plus "_" plus the id returned at
            // registration, for example "Shop" and id 12 give "Shop_12".
            this.databaseName = databaseName + "_" + databaseID;

            server = new Server(new Microsoft.SqlServer.Management.Common.ServerConnection(new SqlConnection(connStringBuilder.ConnectionString)));

            // Set only after the server connection, which must open before the shop database
            // exists.
            connStringBuilder.InitialCatalog = this.databaseName;

            // Null when the shop database does not exist yet, which is how Create decides whether
            // to create it.
            database = server.Databases[this.databaseName];

            sqlScript = new StringWriter();

            scriptOptions = new ScriptingOptions();

            scriptOptions.DriAll = true;

            scriptOptions.Indexes = true;

            scriptOptions.Triggers = true;

            scriptOptions.IncludeHeaders = true;

            scriptOptions.Default = true;
        }


        /// <summary>
        /// Same sequence as the other constructor, but with Windows authentication throughout; the
        /// SMO connection is built from the server name alone.
        /// </summary>
        public eShopDatabase(string customerName, string customerPIN, string eshopName, string serverName, string databaseName)
        {

            // Sets databaseID before the shop database name below is built from it.
            DodajSklep(customerName, customerPIN, eshopName, serverName);

            this.serverName = serverName;

            this.databaseName = databaseName + "_" + databaseID;


            server = new Server(new Microsoft.SqlServer.Management.Common.ServerConnection(this.serverName));

            database = server.Databases[this.databaseName];

            connStringBuilder = new SqlConnectionStringBuilder();

            connStringBuilder.DataSource = this.serverName;

            // As in the other constructor, the initial catalog makes ConnectionString open the shop
            // database directly.
            connStringBuilder.InitialCatalog = this.databaseName;

            // ConnectionString then signs in with the current Windows account.
            connStringBuilder.IntegratedSecurity = true;

            sqlScript = new StringWriter();

            scriptOptions = new ScriptingOptions();

            scriptOptions.DriAll = true;

            scriptOptions.Indexes = true;

            scriptOptions.Triggers = true;

            scriptOptions.IncludeHeaders = true;

            scriptOptions.Default = true;

        }


        public string Name
        {
            get
            {
                return databaseName;
            }
        }

        /// <summary>
        /// After construction this points at the shop database, not the configuration database,
        /// because both constructors set InitialCatalog after DodajSklep returns.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return connStringBuilder.ConnectionString;
            }
        }

        /// <summary>
        /// Live writer whose text grows with each ToLog call.
        /// </summary>
        public StringWriter Log
        {
            get
            {
                return log;
            }
        }

        /// <summary>
        /// Turns a value into a T-SQL string literal by doubling each apostrophe and wrapping the
        /// result in apostrophes; for example a'b gives 'a''b', and null gives ''.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Turns a name into a bracketed T-SQL identifier by doubling each closing bracket; for
        /// example a]b gives [a]]b], and null gives [].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Calls the registration procedure in the configuration database over Windows
        /// authentication and stores the returned id in databaseID. Errors are logged and rethrown,
        /// so no shop database is made without an id.
        /// </summary>
        public  void DodajSklep(string akronim, string pin, string nazwa, string nazwaSerwera)
        {
            try
            {
                serverName = nazwaSerwera;

                // The shared fields point at the configuration database only for the call below;
                // the constructor sets the shop database name after this returns.
                databaseName = "CDNeSklep_Konfiguracja";

                server = new Server(new Microsoft.SqlServer.Management.Common.ServerConnection(nazwaSerwera));

                database = server.Databases[databaseName];

                connStringBuilder = new SqlConnectionStringBuilder();

                connStringBuilder.DataSource = nazwaSerwera;

                connStringBuilder.InitialCatalog = databaseName;

                connStringBuilder.IntegratedSecurity = true;


                eshopName = nazwa;

                customerName = akronim;

                customerPIN = pin;

                // The three arguments are spliced into the statement text through SqlLiteral, in
                // the order akronim, nazwa, pin, which differs from the parameter order.
                string sql = "exec CALREBEX.DodajSklepInst " + SqlLiteral(akronim) + "," + SqlLiteral(nazwa) + "," + SqlLiteral(pin);

                // Runs in the context of the configuration database and returns the procedure's
                // result sets.
                DataSet dane = database.ExecuteWithResults(sql);

                // Each row overwrites databaseID, so the first column of the last row wins; with
                // no rows databaseID keeps its previous value, and with no result set Tables[0]
                // throws into the catch.
                foreach (DataRow dr in dane.Tables[0].Rows)
                {
                    databaseID = dr.ItemArray[0].ToString();
                }
            }
            catch (Exception ex)
            {
                // Logged before rethrowing, so the message is in Log even though the constructor
                // then fails.
                ToLog("Error while executing SQL script " + ex.Message + " Details: " + (ex.InnerException != null ? ex.InnerException.Message : ""));
                throw;
            }
        }

        /// <summary>
        /// Same registration as the Windows-authentication overload, but the SMO connection uses
        /// the given SQL login and password, and the procedure is run through the Database object
        /// looked up for the configuration database.
        /// </summary>
        public void DodajSklep(string akronim, string pin, string nazwa, string nazwaSerwera, string nazwaUzytkownika, string hasloUzytkownika)
        {
            try
            {
                connStringBuilder = new SqlConnectionStringBuilder();

                connStringBuilder.DataSource = nazwaSerwera;

                connStringBuilder.UserID = nazwaUzytkownika;

                connStringBuilder.Password = hasloUzytkownika;

                connStringBuilder.IntegratedSecurity = false;

                serverName = nazwaSerwera;

                databaseName = "CDNeSklep_Konfiguracja";

                // Built from the credentials above with no initial catalog, so it connects to the
                // login's default database; the configuration database is then found by name.
                server = new Server(new Microsoft.SqlServer.Management.Common.ServerConnection(new SqlConnection(connStringBuilder.ConnectionString)));

                database = server.Databases[databaseName];

                eshopName = nazwa;

                customerName = akronim;

                customerPIN = pin;

                string sql = "exec CALREBEX.DodajSklepInst " + SqlLiteral(akronim) + "," + SqlLiteral(nazwa) + "," + SqlLiteral(pin);

                DataSet dane = database.ExecuteWithResults(sql);

                // As in the other overload, the first column of the last row becomes the id.
                foreach (DataRow dr in dane.Tables[0].Rows)
                {
                    databaseID = dr.ItemArray[0].ToString();
                }
            }
            catch (Exception ex)
            {
                ToLog("Error while executing SQL script " + ex.Message + " Details: " + (ex.InnerException != null ? ex.InnerException.Message : ""));
                throw;
            }
        }

        /// <summary>
        /// Copies the current database under a new name: a full backup to a fixed folder, then a
        /// restore whose files go next to the source's primary data file. For example, source
        /// Shop_12 and target Shop_13 give Shop_12.bak in the backup folder, plus Shop_13.mdf and
        /// Shop_13_log.ldf in the source's data folder.
        /// </summary>
        public void Clone(string dstDatabaseName)
        {
            // The SQL Server service writes the backup file itself, so this folder must exist on
            // the server's machine.
            string backupDst = @"F:\Backup";

            // These are the logical file names passed to RelocateFile. The restore needs them to
            // match the logical names stored in the backup, which are the source database's.
            string databaseFileName = database.Name;

            string databaseLogFileName = database.Name + "_log";

            // Backup runs first and returns the full .bak path that Restore reads.
            Restore(Backup(backupDst), dstDatabaseName, database.PrimaryFilePath, databaseFileName, databaseLogFileName);

        }

        /// <summary>
        /// Writes a full backup of the current database to a file named after it inside
        /// destinationPath and returns that path; for example folder X and database Shop_12 give
        /// X\Shop_12.bak.
        /// </summary>
        string Backup(string destinationPath)
        {
            try
            {
                Microsoft.SqlServer.Management.Smo.Backup backup = new Microsoft.SqlServer.Management.Smo.Backup();

                backup.Action = BackupActionType.Database;

                backup.Database = database.Name;

                destinationPath = System.IO.Path.Combine(destinationPath, database.Name + ".bak");

                backup.Devices.Add(new BackupDeviceItem(destinationPath, DeviceType.File));

                // Initialize overwrites any backup sets already in the file, so the restore finds
                // only this backup.
                backup.Initialize = true;

                // Checksums are computed during the backup, and ContinueAfterError keeps it going
                // when a checksum error is found.
                backup.Checksum = true;

                backup.ContinueAfterError = true;

                backup.Incremental = false;

                backup.LogTruncation = BackupTruncateLogType.Truncate;

                // Runs synchronously on the server; any error reaches the catch below.
                backup.SqlBackup(server);
            }
            catch (Exception)
            {
                // A failed backup must not let Restore run on a missing or stale file.
                throw;
            }
            return destinationPath;
        }


        /// <summary>
        /// Restores BackupFilePath as dstDatabaseName, moves the logical data and log files named
        /// by databaseFileName and databaseLogFileName into databaseFolder, then brings the
        /// database online.
        /// </summary>
        void Restore(string BackupFilePath, string dstDatabaseName, string databaseFolder, string databaseFileName, string databaseLogFileName)
        {
            try
            {
                Microsoft.SqlServer.Management.Smo.Restore restore = new Microsoft.SqlServer.Management.Smo.Restore();

                restore.Action = RestoreActionType.Database;

                restore.Database = dstDatabaseName;

                restore.Devices.Add(new BackupDeviceItem(BackupFilePath, DeviceType.File));

                // Only an existing target can have open sessions; killing them gives the restore
                // the exclusive access it needs.
                Database db = server.Databases[dstDatabaseName];

                if (db != null)
                {
                    server.KillAllProcesses(dstDatabaseName);
                }

                // Physical file paths are derived from the target name so they do not clash with
                // the source's files; for example folder D and target Shop_13 give D\Shop_13.mdf
                // and D\Shop_13_log.ldf.
                string dstDataFilePath = databaseFolder + "\\" + dstDatabaseName + ".mdf";

                string dstLogFilePath = databaseFolder + "\\" + dstDatabaseName + "_log.ldf";

                restore.RelocateFiles.Add(new RelocateFile(databaseFileName, dstDataFilePath));

                restore.RelocateFiles.Add(new RelocateFile(databaseLogFileName, dstLogFilePath));

                restore.SqlRestore(server);

                // Looked up again because any object fetched above describes the database as it
                // was before the restore.
                db = server.Databases[dstDatabaseName];

                db.SetOnline();
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// Appends the current time of day, as in "Creating user: app - Done : 14:03:27.1234567",
        /// and writes the line to both the in-memory log and the console.
        /// </summary>
        private void ToLog(string str)
        {
            str += " : " + DateTime.Now.TimeOfDay.ToString();
            log.WriteLine(str);
            Console.WriteLine(str);
        }

        /// <summary>
        /// Appends the scripted lines of one object plus a GO separator, so SaveSqlScript produces
        /// one batch per table; each line is also echoed to the console.
        /// </summary>
        private void ToSqlScript(StringCollection scriptLines)
        {
            foreach (string str in scriptLines)
            {
                sqlScript.WriteLine(str);
                Console.WriteLine(str);
            }
            sqlScript.WriteLine("GO");
        }

        /// <summary>
        /// Writes the whole log so far, replacing any existing file at path.
        /// </summary>
        public void SaveLog(string path)
        {
            File.WriteAllText(path,log.GetStringBuilder().ToString());
        }

        /// <summary>
        /// Writes the table scripts gathered by UpdateTables, replacing any existing file at path.
        /// </summary>
        public void SaveSqlScript(string path)
        {
            File.WriteAllText(path, sqlScript.GetStringBuilder().ToString());
        }

        /// <summary>
        /// Creates the shop database when the constructor found none, then applies the XML in
        /// Create mode, which skips the final passes that drop tables, columns, triggers, indexes
        /// and procedures missing from the XML.
        /// </summary>
        public void Create(string databaseSchema)
        {
            if (database == null)
            {
                // The new database must exist on the server before the helpers add roles, schemas
                // and tables to it.
                database = new Database(server, databaseName);
                database.Create();
            }
            UpdateDataBase(databaseSchema, DatabaseAction.Create);
        }

        /// <summary>
        /// Applies the XML in Update mode: existing foreign keys in the listed schemas are dropped
        /// and rebuilt from the XML, and objects the XML leaves out are dropped. The shop database
        /// must already exist, since nothing here creates it.
        /// </summary>
        public void Update(string databaseSchema)
        {
            UpdateDataBase(databaseSchema, DatabaseAction.Update);
        }


        /// <summary>
        /// Drops the shop database by name; any failure, a missing database included, is logged and
        /// not thrown.
        /// </summary>
        public void Drop()
        {
            try
            {
                server.Databases[databaseName].Drop();
                ToLog("Dropping database: " + databaseName + " - Done ");
            }
            catch (Exception ex)
            {
                ToLog("Dropping database: " + databaseName + " - Failed : " + ex.Message);
            }
        }

        /// <summary>
        /// Parses the schema XML and applies each section in dependency order: roles before users
        /// and stored procedures (users join roles, procedures get grants), schemas before tables
        /// (tables live in them and the schema names decide what may be dropped), and tables before
        /// procedures and functions. A missing section is skipped by its helper.
        /// </summary>
        private void UpdateDataBase(string databaseSchema, DatabaseAction databaseActionType)
        {
            // Kept in a field because every helper reads it to choose whether to drop leftovers.
            databaseAction = databaseActionType;

            XmlDocument doc = new XmlDocument();

            // Malformed XML throws here, before anything on the server is changed.
            doc.LoadXml(databaseSchema);

            // Only checks that a database element exists somewhere; each section lookup below
            // takes the first matching section under any database element.
            if (doc.SelectSingleNode("//database") == null)
            {
                throw new ArgumentException("Root tag should be named 'database'", "node");
            }


            UpdateRoles(doc.SelectSingleNode("//database/roles"));

            UpdateUsers(doc.SelectSingleNode("//database/users"));

            UpdateSchemas(doc.SelectSingleNode("//database/schemas"));

            UpdateTables(doc.SelectSingleNode("//database/tables"));

            UpdateStoredProcedures_Diff(doc.SelectSingleNode("//database/storedprocedures"));

            UpdateFunctions(doc.SelectSingleNode("//database/functions"));
        }
        /// <summary>
        /// Runs a whole script file against the shop database in one call; the file is read with
        /// the platform's default encoding, and errors are logged rather than thrown.
        /// </summary>
        public void ExecuteSQLScript(string filePath)
        {
            ToLog("Executing SQL script: " + filePath);
            try
            {
                string script = System.IO.File.ReadAllText(filePath, System.Text.Encoding.Default);
                database.ExecuteNonQuery(script);
            }
            catch (Exception ex)
            {
                ToLog("Error while executing SQL script " + ex.Message + " Details: " + (ex.InnerException != null ? ex.InnerException.Message : ""));
            }
        }

       

        /// <summary>
        /// Creates each listed role the database lacks and records every listed name for the
        /// procedure grants, whether or not the role had to be created.
        /// </summary>
        private void UpdateRoles(XmlNode node)
        {
            if (node == null) return;

            foreach (XmlNode xnRole in node.ChildNodes)
            {
                // Any child not named role ends the method, so the roles after it are neither
                // recorded nor created.
                if (xnRole.Name != "role")
                    return;
                string roleName = xnRole.Attributes["name"].Value;

                roles.Add(roleName); //definicja uprawnień do procedur

                // Existing roles are left as they are; a failed create is logged and the loop
                // moves on.
                if (database.Roles[roleName] == null)
                {
                    DatabaseRole role = new DatabaseRole(database, roleName);
                    try
                    {
                        role.Create();
                        ToLog("Creating database role: " + roleName + " - Done");
                    }
                    catch (System.Exception ex)
                    {
                        ToLog("Creating database role: " + roleName + " - Failed : " + ex.Message);
                    }
                }

            }
        }

        /// <summary>
        /// Drops a database user after handing every schema it owns to dbo, since SQL Server will
        /// not drop a user that owns a schema; any failure, including a user that no longer exists,
        /// is logged.
        /// </summary>
        private void DropUser(string name)
        {
            try
            {
                foreach (Schema schema in database.Schemas)
                {
                    if (name == schema.Owner)
                    {
                        schema.Owner = "dbo";
                        schema.Alter();
                    }
                }
                // A missing user gives null here, and the Drop call then throws into the catch.
                database.Users[name].Drop();
                ToLog("Droping user: " + name + " - Done");
            }
            catch (Exception ex)
            {
                ToLog("Droping user: " + name + " - Failed : " + ex.Message);
            }
        }

        /// <summary>
        /// Brings database users in line with the XML, where each entry names a user and the server
        /// login it maps to. An existing user named like the login but differing from the XML user
        /// name is dropped first, so the login can map to the new name. For example, XML user app
        /// with login shoplogin drops a user called shoplogin, then creates app for shoplogin.
        /// </summary>
        private void UpdateUsers(XmlNode node)
        {
            if (node == null) return;

            // Snapshot taken before any drop, so DropUser calls inside the loop do not change the
            // collection being enumerated.
            StringCollection serverUsers = new StringCollection();
            foreach (User user in database.Users)
            {
                serverUsers.Add(user.Name);
            }

            foreach (XmlNode xnUser in node.ChildNodes)
            {
                // As in UpdateRoles, a child with another name stops the whole method.
                if (xnUser.Name != "user")
                    return;
                string userName = xnUser.Attributes["name"].Value;
                string login = xnUser.Attributes["login"].Value;

                foreach (string user in serverUsers)
                {
                    if (user == login && user != userName) //rename
                    {
                        DropUser(user);
                    }
                }

                try
                {
                    // Roles from userroles are added only when the user is created; an existing
                    // user keeps its memberships and only has its login remapped.
                    if (database.Users[userName] == null)
                    {
                        User user = new User(database, userName);
                        user.Login = login;
                        user.Create();

                        XmlNode xnUserRoles = xnUser.SelectSingleNode("userroles");
                        if (xnUserRoles != null)
                        {
                            foreach (XmlNode xnRole in xnUserRoles.ChildNodes)
                            {

                                string roleName = xnRole.Attributes["name"].Value;
                                // The role must already exist, which UpdateRoles has ensured by
                                // running earlier.
                                user.AddToRole(roleName);
                            }
                        }
                        ToLog("Creating user: " + userName + " - Done");
                    }
                    else
                    {
                        // Both names are bracket-quoted, so names with spaces or brackets still
                        // form a valid statement.
                        database.ExecuteNonQuery("ALTER USER " + QuoteName(userName) + " WITH LOGIN = " + QuoteName(login));
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one user is logged and the next user is still processed.
                    ToLog("Creating user: " + userName + " - Failed : " + ex.Message);
                }

            }
        }

        /// <summary>
        /// Creates each listed schema the database lacks and records every listed name in schemas,
        /// which later defines which tables, procedures and functions fall under the XML.
        /// </summary>
        private void UpdateSchemas(XmlNode node)
        {
            if (node == null) return;

            ToLog("Creating database schemas");

            foreach (XmlNode xnSchema in node.ChildNodes)
            {
                if (xnSchema.Name != "schema")
                    return;
                string schemaName = xnSchema.Attributes["name"].Value;

                // Recorded before the existence check, so existing schemas count too; objects in
                // unlisted schemas are never touched by the drop passes.
                schemas.Add(schemaName);

                if (database.Schemas[schemaName] == null)
                {
                    Schema schema = new Schema(database, schemaName);
                    try
                    {
                        schema.Create();
                        ToLog("  " + schemaName + " - Done");
                    }
                    catch (System.Exception ex)
                    {
                        ToLog("  " + schemaName + " - Failed : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the tables section in two passes. The first marks every existing table in a
        /// listed schema as a drop candidate and, in Update mode, drops all its foreign keys so
        /// columns, indexes and tables can change. The second creates or updates each XML table and
        /// strikes it from the candidates. Foreign keys are then built from the XML, and in Update
        /// mode the remaining candidates are dropped.
        /// </summary>
        private void UpdateTables(XmlNode node)
        {
            if (node == null) return;

            // Pairs of table name and schema; KeyValuePair compares by value, so Remove below
            // finds the entry added here.
            List<KeyValuePair<string, string>> dbTablesToDrop = new List<KeyValuePair<string, string>>();
            foreach (Table table in database.Tables)
            {
                if (schemas.Contains(table.Schema))
                {
                    dbTablesToDrop.Add(new KeyValuePair<string, string>(table.Name, table.Schema));
                    // MarkForDrop only flags each key, and the single Alter removes them together,
                    // so the key collection is not changed while it is being enumerated.
                    if (databaseAction == DatabaseAction.Update && table.ForeignKeys.Count > 0)
                    {
                         
                        foreach (ForeignKey fKey in table.ForeignKeys)
                        {
                            fKey.MarkForDrop(true);
                            ToLog("Dropping foreign key: " + fKey.Name + " in table " + table.Name + "...");
                            
                        }
                        table.Alter();
                    }
                    
                }
            }

            foreach (XmlNode xnTable in node.ChildNodes)
            {
                // A child with another name ends the method, which also skips the foreign-key and
                // drop steps below; so whenever those steps run, every child is a table element.
                if (xnTable.Name != "table")
                    return;
                string tableName = xnTable.Attributes["name"].Value;
                string tableSchema = xnTable.Attributes["schema"].Value;

                ToLog("Table: " + tableName);

                // The SMO indexer takes the name, then the schema; a missing table gives null and
                // an unsaved Table object is made instead.
                Table table = database.Tables[tableName, tableSchema];
                if (table == null)
                    table = new Table(database, tableName, tableSchema);

                // Columns come first because a new table needs its column definitions before
                // Create; on an existing table each column change goes to the server directly.
                UpdateColumns(table, xnTable.SelectSingleNode("columns"));

                // Triggers and indexes below need the table to exist on the server.
                if (table.State != SqlSmoState.Existing)
                    table.Create();

                UpdateTriggers(table, xnTable.SelectSingleNode("triggers"));

                UpdateIndexes(table, xnTable.SelectSingleNode("indexes"));

                // Scripts the table as it now stands, with the options from scriptOptions, into
                // the SQL script buffer.
                ToSqlScript(table.Script(scriptOptions));

                // A table processed here is no longer a drop candidate; the key uses SMO's
                // spelling of the names.
                dbTablesToDrop.Remove(new KeyValuePair<string, string>(table.Name, table.Schema));
            }
            if (databaseAction == DatabaseAction.Update)
            {
                // Foreign keys are built only after every listed table and its indexes exist,
                // since a key needs the referenced table and its key columns in place.
                UpdateForeignKeys(node);

                foreach (KeyValuePair<string, string> tableName in dbTablesToDrop)
                {
                    try
                    {
                        database.Tables[tableName.Key, tableName.Value].Drop();
                        ToLog("Dropping table: " + tableName.Key + " - Done");
                    }
                    catch (Exception ex)
                    {
                        ToLog("Dropping table:  " + tableName.Key + " - Failed : " + ex.Message);
                    }
                }
            }
            else if (databaseAction == DatabaseAction.Create)
            {
                UpdateForeignKeys(node);
            }
        }

        /// <summary>
        /// Maps the XML type name to an SMO type. The match is exact and case-sensitive, and any
        /// unlisted name gives None; a max length is expressed instead by length="max" in
        /// UpdateColumns.
        /// </summary>
        private SqlDataType StringToSqlDataType(string str)
        {
            switch (str)
            {
                case "varchar":
                    return SqlDataType.VarChar;
                case "varbinary":
                    return SqlDataType.VarBinary;
                case "nvarchar":
                    return SqlDataType.NVarChar;
                case "nchar":
                    return SqlDataType.NChar;
                case "char":
                    return SqlDataType.Char;
                case "binary":
                    return SqlDataType.Binary;
                case "ntext":
                    return SqlDataType.NText;
                case "text":
                    return SqlDataType.Text;
                case "decimal":
                    return SqlDataType.Decimal;
                case "datetime":
                    return SqlDataType.DateTime;
                case "smalldatetime":
                    return SqlDataType.SmallDateTime;
                case "bigint":
                    return SqlDataType.BigInt;
                case "int":
                    return SqlDataType.Int;
                case "smallint":
                    return SqlDataType.SmallInt;
                case "float":
                    return SqlDataType.Float;
                case "image":
                    return SqlDataType.Image;
                case "bit":
                    return SqlDataType.Bit;
                case "uniqueidentifier":
                    return SqlDataType.UniqueIdentifier;
                default:
                    return SqlDataType.None;
            }
        }

        /// <summary>
        /// Adds, alters and, in Update mode, drops columns of one table to match the XML. On a new
        /// table, columns are only added to the SMO object, so its later Create writes them all at
        /// once; on an existing table each change is sent to the server immediately.
        /// </summary>
        private void UpdateColumns(Table table, XmlNode node)
        {
            if (node == null) return;

            // Names present before this call; each XML column is struck off, and whatever remains
            // is dropped in Update mode.
            StringCollection dbColumns = new StringCollection();
            foreach (Column column in table.Columns)
            {
                dbColumns.Add(column.Name);
            }

            foreach (XmlNode xnColumn in node.ChildNodes)
            {
                if (xnColumn.Name != "column")
                    return;
                string columnName = xnColumn.Attributes["name"].Value;
                // A type outside StringToSqlDataType's list gives None.
                SqlDataType sqlDataType = StringToSqlDataType(xnColumn.Attributes["type"].Value);

                bool nullable = false;
                bool identity = false;
                DataType dataType = null;
                try
                {
                    dataType = new DataType(sqlDataType);
                }
                catch (Exception) { }

                // Attributes are read in document order, with nullable and identity defaulting to
                // false; bool.Parse accepts true or false in any letter case but throws on other
                // text, and that is not caught in this method.
                foreach (XmlAttribute attribute in xnColumn.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case "nullable":
                            nullable = bool.Parse(attribute.Value);
                            break;
                        case "identity":
                            identity = bool.Parse(attribute.Value);
                            break;

                        case "length":
                            // -1 is SMO's marker for a max length, so nvarchar with length max
                            // becomes nvarchar(max); LoadDictionary reads -1 back as MAX.
                            if (attribute.Value == "max")
                            {
                                dataType.MaximumLength = -1;
                            }

                            else
                                dataType.MaximumLength = int.Parse(attribute.Value);
                            break;
                        case "precision":
                            dataType.NumericPrecision = int.Parse(attribute.Value);
                            break;
                        case "scale":
                            dataType.NumericScale = int.Parse(attribute.Value);
                            break;
                    }
                }

                Column column = table.Columns[columnName];
                try
                {
                    if (column == null)
                    {
                        // The new column is built with the parsed type and flags.
                        column = new Column(table, columnName, dataType);

                        table.Columns.Add(column);

                        column.Identity = identity;

                        column.DataType = dataType;

                        column.Nullable = nullable;

                        // Adding a NOT NULL column to a table that may hold rows needs a default
                        // to fill them. The default is 0 when the type has a numeric precision and
                        // an empty string otherwise: decimal with precision 18 gets 0, while an
                        // nvarchar whose precision stays 0 gets ''.
                        if (table.State == SqlSmoState.Existing && identity == false && nullable == false)
                        {
                            column.AddDefaultConstraint();
                            column.DefaultConstraint.Text = dataType.NumericPrecision > 0 ? "0" : "''";
                        }

                        // On a new table these columns are created by table.Create in UpdateTables
                        // instead.
                        if (table.State == SqlSmoState.Existing)
                            column.Create();

                        ToLog("Creating column: " + columnName + " - Done");
                    }
                    else
                    {
                        // Compares nullability, length, precision and scale with the XML, and
                        // alters the column only when one of them differs.
                        if (column.Nullable != nullable || column.DataType.MaximumLength != dataType.MaximumLength || column.DataType.NumericPrecision != dataType.NumericPrecision || column.DataType.NumericScale != dataType.NumericScale)
                        {
                            column.DataType = dataType;
                            column.Nullable = nullable;

                            // A column that appears in an index cannot be altered, so those
                            // indexes are dropped, after the loop over the collection they leave.
                            // UpdateIndexes then recreates the ones listed in the XML.
                            StringCollection indexesToDrop = new StringCollection();
                            foreach (Index index in table.Indexes)
                            {
                                if (index.IndexedColumns[columnName] != null)
                                {
                                    indexesToDrop.Add(index.Name);
                                }
                            }
                            foreach (string indexName in indexesToDrop)
                                DropIndex(table, indexName);

                            if (column.State == SqlSmoState.Existing)
                                column.Alter();



                            ToLog("Altering column: " + columnName + " - Done");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ToLog(columnName + " - Failed : " + ex.Message);
                }
                // Strikes the name so the Update pass below keeps the column, whether or not the
                // change above succeeded.
                dbColumns.Remove(column.Name);
            }

            // Only Update mode drops columns missing from the XML, and the data in them is lost.
            if (databaseAction == DatabaseAction.Update)
            {
                foreach (string columnName in dbColumns)
                {
                    try
                    {
                        table.Columns[columnName].Drop();
                        ToLog("Dropping column: " + columnName + " - Done");
                    }
                    catch (Exception ex)
                    {
                        ToLog("Dropping column:  " + columnName + " - Failed : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Creates, replaces or, in Update mode, drops the triggers on one table. Trigger text in
        /// the XML is Base64 of UTF-8 and is compared exactly with the server's header and body;
        /// any difference, even whitespace, leads to a drop and create.
        /// </summary>
        private void UpdateTriggers(Table table, XmlNode node)
        {
            // Snapshot of existing trigger names; the XML loop strikes off each listed trigger.
            StringCollection dbTriggers = new StringCollection();
            foreach (Microsoft.SqlServer.Management.Smo.Trigger trigger in table.Triggers)
            {
                dbTriggers.Add(trigger.Name);
            }

            if (node != null)
            {
                // Every child is treated as a trigger, with no check of its element name.
                foreach (XmlNode xnTrigger in node.ChildNodes)
                {
                    string triggerName = xnTrigger.Attributes["name"].Value;
                    try
                    {
                        Microsoft.SqlServer.Management.Smo.Trigger trigger = new Microsoft.SqlServer.Management.Smo.Trigger(table, triggerName);

                        trigger.TextHeader = Encoding.UTF8.GetString(Convert.FromBase64String(xnTrigger.SelectSingleNode("textheader").InnerText));

                        trigger.TextBody = Encoding.UTF8.GetString(Convert.FromBase64String(xnTrigger.SelectSingleNode("textbody").InnerText));

                        DatabaseObjectAction dbObjectAction = DatabaseObjectAction.None;

                        Microsoft.SqlServer.Management.Smo.Trigger dbTrigger = table.Triggers[triggerName];

                        if (dbTrigger == null)
                        {
                            dbObjectAction = DatabaseObjectAction.Create;
                        }
                        else if (trigger.TextHeader != dbTrigger.TextHeader || trigger.TextBody != dbTrigger.TextBody)
                        {
                            dbObjectAction = DatabaseObjectAction.DropAndCreate;
                        }

                        if (dbObjectAction == DatabaseObjectAction.Create)
                        {
                            trigger.Create();
                            ToLog("Creating trigger: " + triggerName + " - Done");
                        }
                        else if (dbObjectAction == DatabaseObjectAction.DropAndCreate)
                        {
                            table.Triggers[triggerName].Drop();
                            trigger.Create();
                            ToLog("Dropping and creating trigger: " + triggerName + " - Done");
                        }
                    }
                    catch (Exception ex)
                    {
                        ToLog("  " + triggerName + " - Failed : " + ex.Message);
                    }
                    // Struck even when a step above failed, so Update mode never drops a trigger
                    // that the XML lists.
                    dbTriggers.Remove(triggerName);
                }
            }

            if (databaseAction == DatabaseAction.Update)
            {
                foreach (string triggerName in dbTriggers)
                {
                    try
                    {
                        table.Triggers[triggerName].Drop();
                        ToLog("Dropping trigger: " + triggerName + " - Done");
                    }
                    catch (Exception ex)
                    {
                        ToLog("Dropping trigger: " + triggerName + " - Failed : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the XML index type; anything other than the two exact names gives None, a plain
        /// index.
        /// </summary>
        private IndexKeyType StringToIndexKeyType(string str)
        {
            switch (str)
            {
                case "DriPrimaryKey":
                    return IndexKeyType.DriPrimaryKey;
                case "DriUniqueKey":
                    return IndexKeyType.DriUniqueKey;
                default:
                    return IndexKeyType.None;
            }
        }

        /// <summary>
        /// Drops one index by name. A primary key is removed with ALTER TABLE ... DROP CONSTRAINT,
        /// for example on [sales].[Order] with [PK_Order]; that statement runs outside SMO's object
        /// model, so the index collection is refreshed to match the server. Other indexes are
        /// dropped through SMO.
        /// </summary>
        private void DropIndex(Table table, string indexName)
        {
            if (table.Indexes[indexName].IndexKeyType == IndexKeyType.DriPrimaryKey)
            {
                database.ExecuteNonQuery("ALTER TABLE " + QuoteName(table.Schema) + "." + QuoteName(table.Name) + " DROP CONSTRAINT " + QuoteName(indexName));
                table.Indexes.Refresh();
            }
            else
                table.Indexes[indexName].Drop();
        }


        /// <summary>
        /// Creates, replaces or, in Update mode, drops the indexes on one table. Each XML index is
        /// compared with the server's by uniqueness, key type, column count and the descending flag
        /// of each column found in both; any difference leads to a drop and create.
        /// </summary>
        private void UpdateIndexes(Table table, XmlNode node)
        {

            // Taken after UpdateColumns, so indexes it dropped for an altered column are absent
            // here and get a plain Create below.
            StringCollection dbIndexes = new StringCollection();
            foreach (Index index in table.Indexes)
            {
                dbIndexes.Add(index.Name);
            }

            if (node != null)
            {
                foreach (XmlNode xnIndex in node.ChildNodes)
                {
                    string indexName = xnIndex.Attributes["name"].Value;
                    bool unique = bool.Parse(xnIndex.Attributes["unique"].Value);
                    IndexKeyType indexKeyType = StringToIndexKeyType(xnIndex.Attributes["type"].Value);

                    // An unsaved index that describes the XML; it is compared with dbIndex and
                    // only sent to the server when needed.
                    Index index = new Microsoft.SqlServer.Management.Smo.Index(table, indexName);
                    
                    Index dbIndex = table.Indexes[indexName];

                    DatabaseObjectAction dbObjectAction = DatabaseObjectAction.None;

                    index.IsUnique = unique;
                    index.IndexKeyType = indexKeyType;
                    if (dbIndex != null)
                    {
                        if (index.IsUnique != dbIndex.IsUnique || index.IndexKeyType != dbIndex.IndexKeyType)
                        {
                            dbObjectAction = DatabaseObjectAction.DropAndCreate;
                        }
                    }
                    else
                    {
                        dbObjectAction = DatabaseObjectAction.Create;
                    }



                    // Every child of the index element is read as a column with name and
                    // descending attributes.
                    foreach (XmlNode xnColumn in xnIndex.ChildNodes)
                    {
                        string columnName = xnColumn.Attributes["name"].Value;
                        bool descending = bool.Parse(xnColumn.Attributes["descending"].Value);

                        IndexedColumn indexedColumn = new IndexedColumn(index, columnName, descending);

                        if (dbIndex != null)
                        {
                            IndexedColumn dbIndexedColumn = dbIndex.IndexedColumns[columnName];

                            if (dbIndexedColumn != null)
                            {
                                if (indexedColumn.Name != dbIndexedColumn.Name || indexedColumn.Descending != dbIndexedColumn.Descending)
                                {
                                    dbObjectAction = DatabaseObjectAction.DropAndCreate;
                                }
                            }


                        }

                        // Columns are added in XML order, which becomes the key order of any index
                        // created from this object.
                        index.IndexedColumns.Add(indexedColumn);


                    }

                    // Catches added or removed columns, which the per-column check above does not
                    // see.
                    if (dbIndex != null && index.IndexedColumns.Count != dbIndex.IndexedColumns.Count)
                    {
                        dbObjectAction = DatabaseObjectAction.DropAndCreate;
                    }

                    try
                    {
                        // The server's index is dropped first, since an index name must be unique
                        // on its table.
                        if (dbObjectAction == DatabaseObjectAction.DropAndCreate)
                        {
                            DropIndex(table, indexName);

                            index.Create();

                            ToLog("Dropping and creating index:" + indexName + " - Done");
                        }
                        else if (dbObjectAction == DatabaseObjectAction.Create)
                        {

                            // A new primary key can only be added once the table's current one,
                            // under whatever name, is dropped; that one is also struck from the
                            // Update-mode drop list.
                            if (index.IndexKeyType == IndexKeyType.DriPrimaryKey)
                            {
                                foreach (Index dbIndexToDrop in table.Indexes)
                                {
                                    if (dbIndexToDrop.IndexKeyType == IndexKeyType.DriPrimaryKey)
                                    {
                                        try
                                        {
                                            DropIndex(table, dbIndexToDrop.Name);

                                            ToLog("Dropping index: " + dbIndexToDrop.Name + " - Done");
                                        }
                                        catch (Exception ex)
                                        {
                                            ToLog("Dropping index: " + dbIndexToDrop.Name + " - Failed : " + ex.Message);
                                        }
                                        dbIndexes.Remove(dbIndexToDrop.Name);
                                        // There is only one, and the drop changed the collection.
                                        break;
                                    }
                                }
                            }

                            index.Create();

                            ToLog("Creating index:" + indexName + " - Done");

                        }
                        // Reached only when nothing above threw, so in Update mode a listed index
                        // whose create failed is still dropped below if it exists.
                        dbIndexes.Remove(indexName);
                    }
                    catch (Exception ex)
                    {
                        ToLog("Creating index: " + indexName + " - Failed : " + ex.Message);
                    }
                }
            }
            // Update mode drops indexes the XML leaves out, primary keys included, through
            // DropIndex.
            if (databaseAction == DatabaseAction.Update)
            {
                foreach (string indexName in dbIndexes)
                {
                    try
                    {
                        DropIndex(table, indexName);

                        ToLog("Dropping index: " + indexName + " - Done");
                    }
                    catch (Exception ex)
                    {
                        ToLog("Dropping index:  " + indexName + " - Failed : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the XML referential action; names must match exactly, and anything else gives
        /// NoAction.
        /// </summary>
        private ForeignKeyAction StringToForeignKeyAction(string str)
        {
            switch (str)
            {
                case "Cascade":
                    return ForeignKeyAction.Cascade;
                case "SetDefault":
                    return ForeignKeyAction.SetDefault;
                case "SetNull":
                    return ForeignKeyAction.SetNull;
                default:
                    return ForeignKeyAction.NoAction;
            }
        }

        /// <summary>
        /// Creates every foreign key listed under each table, after all tables exist. Keys are only
        /// created, never compared, so in Create mode a key that already exists fails and is
        /// logged; in Update mode the keys of the listed schemas were dropped beforehand and are
        /// recreated here.
        /// </summary>
        private void UpdateForeignKeys(XmlNode nodeTable)
        {
           


            if (nodeTable == null) return;

            foreach (XmlNode xnTable in nodeTable.ChildNodes)
            {
                string tableName = xnTable.Attributes["name"].Value;
                string tableSchema = xnTable.Attributes["schema"].Value;
                // The table was created or found in the second pass of UpdateTables.
                Table table = database.Tables[tableName, tableSchema];

                if (xnTable.SelectSingleNode("foreignkeys") != null)
                {

                    foreach (XmlNode xnForeignKey in xnTable.SelectSingleNode("foreignkeys").ChildNodes)
                    {

                        string foreignKeyName = xnForeignKey.Attributes["name"].Value;
                        try
                        {
                            Microsoft.SqlServer.Management.Smo.ForeignKey foreignKey = new ForeignKey(table, foreignKeyName);

                            // The referenced table and schema come straight from the XML, and the
                            // table must exist by this point.
                            foreignKey.ReferencedTable = xnForeignKey.Attributes["referencedtable"].Value;

                            foreignKey.ReferencedTableSchema = xnForeignKey.Attributes["referencedtableschema"].Value;

                            foreignKey.UpdateAction = StringToForeignKeyAction(xnForeignKey.Attributes["onupdate"].Value);
                            foreignKey.DeleteAction = StringToForeignKeyAction(xnForeignKey.Attributes["ondelete"].Value);

                            // Each column pairs a local column with the referenced column, for
                            // example name CustomerId with references Id.
                            foreach (XmlNode xnColumn in xnForeignKey.SelectSingleNode("columns").ChildNodes)
                            {
                                // A child with another name ends the whole method, skipping the
                                // remaining keys and tables.
                                if (xnColumn.Name != "column")
                                    return;
                                string columnName = xnColumn.Attributes["name"].Value;
                                string columnReference = xnColumn.Attributes["references"].Value;

                                ForeignKeyColumn foreignKeyColumn = new ForeignKeyColumn(foreignKey, columnName, columnReference);

                                foreignKey.Columns.Add(foreignKeyColumn);

                            }


                            foreignKey.Create();

                            ToLog("Creating foreign key: " + foreignKeyName + " - Done");
                        }
                        catch (Exception ex)
                        {
                            ToLog("Creating foreign key: " + foreignKeyName + " - Failed : " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces stored procedures wholesale. In Update mode every procedure in a listed schema
        /// is dropped first; then each XML procedure is created and Execute is granted to every
        /// role in roles. In Create mode nothing is dropped, so creating a procedure that already
        /// exists fails and is logged.
        /// </summary>
        private void UpdateStoredProcedures(XmlNode node)
        {
            if (node == null) return;

            if (databaseAction == DatabaseAction.Update)
            {
                List<KeyValuePair<string, string>> dbStoredProceduresToDrop = new List<KeyValuePair<string, string>>();

                // Names are collected first and dropped in a second loop, so the collection is not
                // changed while it is enumerated.
                foreach (StoredProcedure storedProc in database.StoredProcedures)
                {
                    if (schemas.Contains(storedProc.Schema))
                    {
                        dbStoredProceduresToDrop.Add(new KeyValuePair<string, string>(storedProc.Name, storedProc.Schema));
                    }
                }
                foreach (KeyValuePair<string, string> proceduteName in dbStoredProceduresToDrop)
                {
                    try
                    {
                        database.StoredProcedures[proceduteName.Key, proceduteName.Value].Drop();
                        ToLog("Deleting stored procedure: " + proceduteName.Key + " - Done");
                    }
                    catch (Exception ex)
                    {
                        ToLog("Deleting stored procedure:  " + proceduteName.Key + " - Failed : " + ex.Message);
                    }
                }
            }

            foreach (XmlNode xnStoredProcedure in node.ChildNodes)
            {
                string procedureName = xnStoredProcedure.Attributes["name"].Value;
                string procedureSchema = xnStoredProcedure.Attributes["schema"].Value;

                try
                {
                    StoredProcedure sp = new StoredProcedure(database, procedureName, procedureSchema);

                    // Header and body are stored in the XML as Base64 of UTF-8 text.
                    sp.TextHeader = Encoding.UTF8.GetString(Convert.FromBase64String(xnStoredProcedure.SelectSingleNode("textheader").InnerText));

                    sp.TextBody = Encoding.UTF8.GetString(Convert.FromBase64String(xnStoredProcedure.SelectSingleNode("textbody").InnerText));

                    sp.Create();

                    // Grants go to every role recorded by UpdateRoles in this or an earlier call
                    // on the instance.
                    foreach (string role in roles)
                        sp.Grant(new ObjectPermissionSet(ObjectPermission.Execute), role);

                    ToLog("Creating stored procedure: " + procedureName + " - Done");
                }
                catch (Exception ex)
                {
                    ToLog("Creating stored procedure: " + procedureName + " - Failed : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Updates stored procedures by difference. A procedure missing on the server is created,
        /// one whose header or body differs is dropped and recreated, and an identical one is left
        /// alone with its existing permissions. Execute is granted to every recorded role only
        /// after a create. In Update mode, procedures in listed schemas but absent from the XML are
        /// dropped.
        /// </summary>
        private void UpdateStoredProcedures_Diff(XmlNode node)
        {
            if (node == null) return;

            // Collected in every mode, but only the Update branch at the end reads it.
            List<KeyValuePair<string, string>> dbStoredProceduresToDrop = new List<KeyValuePair<string, string>>();

            foreach (StoredProcedure storedProc in database.StoredProcedures)
            {
                if (schemas.Contains(storedProc.Schema))
                {
                    dbStoredProceduresToDrop.Add(new KeyValuePair<string, string>(storedProc.Name, storedProc.Schema));
                }
            }

            foreach (XmlNode xnStoredProcedure in node.ChildNodes)
            {
                string procedureName = xnStoredProcedure.Attributes["name"].Value;
                string procedureSchema = xnStoredProcedure.Attributes["schema"].Value;

                try
                {

                    StoredProcedure storedProc = new StoredProcedure(database, procedureName, procedureSchema);

                    storedProc.TextHeader = Encoding.UTF8.GetString(Convert.FromBase64String(xnStoredProcedure.SelectSingleNode("textheader").InnerText));

                    storedProc.TextBody = Encoding.UTF8.GetString(Convert.FromBase64String(xnStoredProcedure.SelectSingleNode("textbody").InnerText));

                    DatabaseObjectAction dbObjectAction = DatabaseObjectAction.None;

                    StoredProcedure dbSp = database.StoredProcedures[procedureName, procedureSchema];

                    if (dbSp == null)
                    {
                        dbObjectAction = DatabaseObjectAction.Create;
                    }
                    else
                    {
                        // Exact text comparison, so a change in whitespace or letter case also
                        // leads to a drop and create.
                        if (storedProc.TextHeader != dbSp.TextHeader || storedProc.TextBody != dbSp.TextBody)
                        {
                            dbObjectAction = DatabaseObjectAction.DropAndCreate;
                        }
                    }

                    if (dbObjectAction == DatabaseObjectAction.Create)
                    {
                        storedProc.Create();
                        ToLog("Creating stored procedure: " + procedureName + " - Done");
                    }
                    else if (dbObjectAction == DatabaseObjectAction.DropAndCreate)
                    {
                        // Dropped first because the same name and schema cannot exist twice.
                        database.StoredProcedures[procedureName, procedureSchema].Drop();
                        storedProc.Create();
                        ToLog("Dropping and creating stored procedure: " + procedureName + " - Done");
                    }
                    // Unchanged procedures keep their current grants, while newly created ones
                    // need them.
                    if (dbObjectAction != DatabaseObjectAction.None)
                    {
                        foreach (string role in roles)
                            storedProc.Grant(new ObjectPermissionSet(ObjectPermission.Execute), role);
                    }
                    // Skipped when any step above throws, so in Update mode a procedure whose
                    // update failed is dropped below if it still exists.
                    dbStoredProceduresToDrop.Remove(new KeyValuePair<string, string>(procedureName, procedureSchema));
                }
                catch (Exception ex)
                {
                    ToLog("Updating stored procedure:   " + procedureName + " - Failed : " + ex.Message);
                }
            }

            if (databaseAction == DatabaseAction.Update)
            {
                foreach (KeyValuePair<string, string> proceduteName in dbStoredProceduresToDrop)
                {
                    try
                    {
                        database.StoredProcedures[proceduteName.Key, proceduteName.Value].Drop();
                        ToLog("Dropping stored procedure: " + proceduteName.Key + " - Done");
                    }
                    catch (Exception ex)
                    {
                        ToLog("Dropping stored procedure: " + proceduteName.Key + " - Failed : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces user-defined functions wholesale. In Update mode every function in a listed
        /// schema is dropped; then each XML function is created from its Base64 UTF-8 header and
        /// body, with no permissions granted. In Create mode, creating a function that already
        /// exists fails and is logged.
        /// </summary>
        private void UpdateFunctions(XmlNode node)
        {
            if (node == null) return;

            if (databaseAction == DatabaseAction.Update)
            {
                List<KeyValuePair<string, string>> dbObjectsToDrop = new List<KeyValuePair<string, string>>();
                
                foreach (UserDefinedFunction storedProc in database.UserDefinedFunctions)
                {
                    if (schemas.Contains(storedProc.Schema))
                    {
                        dbObjectsToDrop.Add(new KeyValuePair<string, string>(storedProc.Name, storedProc.Schema));
                    }
                }
                foreach (KeyValuePair<string, string> proceduteName in dbObjectsToDrop)
                {
                    try
                    {
                        database.UserDefinedFunctions[proceduteName.Key, proceduteName.Value].Drop();
                        ToLog("Deleting function: " + proceduteName.Key + " - Done");
                    }
                    catch (Exception ex)
                    {
                        ToLog("Deleting function:  " + proceduteName.Key + " - Failed : " + ex.Message);
                    }
                }
            }

            foreach (XmlNode xnStoredProcedure in node.ChildNodes)
            {
                string procedureName = xnStoredProcedure.Attributes["name"].Value;

                string procedureSchema = xnStoredProcedure.Attributes["schema"].Value;

                try
                {
                    UserDefinedFunction sp = new UserDefinedFunction(database, procedureName, procedureSchema);

                    sp.TextHeader = Encoding.UTF8.GetString(Convert.FromBase64String(xnStoredProcedure.SelectSingleNode("textheader").InnerText));

                    sp.TextBody = Encoding.UTF8.GetString(Convert.FromBase64String(xnStoredProcedure.SelectSingleNode("textbody").InnerText));

                    sp.Create();

                    ToLog("Creating function: " + procedureName + " - Done");
                }
                catch (Exception ex)
                {
                    ToLog("Creating stored procedure: " + procedureName + " - Failed : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Loads rows from a dictionary XML into the shop database. Each child of the root names a
        /// table and holds row elements whose attributes carry the values. The column types are
        /// read from SMO, and each row becomes one INSERT ... SELECT that shreds the row XML with
        /// the nodes and value methods. Failures are logged per row and loading continues.
        /// </summary>
        public void LoadDictionary( string databaseDictionary)
        {
            XmlDocument docDic = new XmlDocument();

            // One ADO.NET connection on ConnectionString, so the inserts run in the shop database;
            // it stays open for all rows.
            SqlConnection conn = new SqlConnection(ConnectionString);

            StringBuilder bulUpdate = null;

            docDic.LoadXml(databaseDictionary);
            
            conn.Open();

            IDictionary<string, string> types = new Dictionary<string, string>();

            ToLog("Loading dictionaries");
            foreach (XmlNode node in docDic.SelectNodes("//*"))
            {
                try
                {
                    if ((node != docDic.DocumentElement))
                    {
                        // A child of the root is a table element; the part of its name before the
                        // dot is used as the schema and the part after as the table name, so
                        // dbo.Country means table Country in schema dbo.
                        if (node.ParentNode == docDic.DocumentElement)
                        {
                            // The map holds the columns of one table at a time.
                            types.Clear();

                            string tableName = node.Name.Split('.')[0];
                            string dbName = node.Name.Split('.')[1];
                            // A missing table gives null, and the column loop then throws into the
                            // outer catch, which logs the message.
                            Table table = database.Tables[dbName, tableName];

                            foreach (Column column in table.Columns)
                            {
                                DataType dt = column.DataType;
                                SqlDataType sqlDataType = column.DataType.SqlDataType;
                                string colDataType = "";
                                // Builds the T-SQL type text used in the value() calls. NVARCHAR
                                // with length 50 gives NVARCHAR(50) and length -1 gives
                                // NVARCHAR(MAX); NVarCharMax gives NVARCHAR(MAX) after MAX is cut
                                // from the enum name. DECIMAL with precision 18 and scale 2 gives
                                // DECIMAL(18,2), and other types use the enum name alone, such as
                                // INT.
                                if (sqlDataType == SqlDataType.VarChar || sqlDataType == SqlDataType.VarBinary || sqlDataType == SqlDataType.NVarChar || sqlDataType == SqlDataType.NChar || sqlDataType == SqlDataType.Char)
                                {
                                    colDataType = sqlDataType.ToString().ToUpper() + "(" + (dt.MaximumLength == -1 ? "MAX" : dt.MaximumLength.ToString()) + ")";
                                }
                                else if (sqlDataType == SqlDataType.NVarCharMax || sqlDataType == SqlDataType.VarBinaryMax || sqlDataType == SqlDataType.VarCharMax)
                                {
                                    colDataType = sqlDataType.ToString().ToUpper().Replace("MAX", "") + "(MAX)";
                                }
                                else
                                    if (sqlDataType == SqlDataType.Decimal)
                                    {
                                        colDataType = sqlDataType.ToString().ToUpper() + "(" + dt.NumericPrecision + "," + dt.NumericScale + ")";
                                    }
                                    else
                                    {
                                        colDataType = sqlDataType.ToString().ToUpper();
                                    }
                                // Keyed by the upper-case column name, so the lookup below ignores
                                // letter case.
                                types.Add(column.Name.ToUpper(), colDataType);

                            }
                        }
                        else
                        {
                            // Any deeper element is a row of its parent table, and its XML is
                            // logged before the insert.
                            ToLog(node.OuterXml.ToString());
                            bool identity = false;

                            // An attribute named Identity on the table element, whatever its
                            // value, marks a table whose identity column is filled from the XML.
                            foreach (XmlAttribute att in node.ParentNode.Attributes)
                            {
                                if (att.Name == "Identity")
                                {
                                    identity = true;
                                }
                            }

                            if (identity == false)
                            {
                                bulUpdate = new StringBuilder
                                        (
                        "DECLARE @xml xml SET @xml = '@node'" + '\n' +
                        "INSERT INTO @TableName (@Columns) SELECT @Attributes FROM @xml.nodes('@TablePrefiks') AS Node(Attribute)" + '\n'
                                        );
                            }
                             else
                            {
                                // IDENTITY_INSERT is switched on around the insert so explicit
                                // values can go into the identity column, and off again in the
                                // same batch.
                                bulUpdate = new StringBuilder
                                        (
                        "DECLARE @xml xml SET @xml = '@node'" + '\n' +
                        "SET IDENTITY_INSERT @TableName ON INSERT INTO @TableName (@Columns) SELECT @Attributes FROM @xml.nodes('@TablePrefiks') AS Node(Attribute) SET IDENTITY_INSERT @TableName OFF" + '\n'
                                        );
                            }

                            // Apostrophes become &apos; so the row XML fits inside the T-SQL
                            // string literal. The XML parser turns them back into apostrophes.
                            bulUpdate.Replace("@node", node.OuterXml.Replace("'", "&apos;"));

                            // nodes() gets the row element's name, which selects the row itself as
                            // the root of @xml.
                            bulUpdate.Replace("@TablePrefiks", node.Name);

                            // The table element's name, such as dbo.Country, is spliced in without
                            // quoting.
                            bulUpdate.Replace("@TableName", node.ParentNode.Name);



                            StringBuilder colStr = new StringBuilder() ;
                            StringBuilder attStr = new StringBuilder();
                            foreach (XmlAttribute att in node.Attributes)
                            {
                                // Each column name is the row element name plus _ plus the
                                // attribute name. Row element Cty with attribute Code fills column
                                // Cty_Code and reads it with Node.Attribute.value('@Code',
                                // 'NVARCHAR(3)') when that is the column's type. A name missing
                                // from the map throws into the outer catch, and the row is
                                // skipped.
                                string column = node.Name + "_" + att.Name;
                                colStr.Append("," + column);
                                attStr.Append(",Node.Attribute.value('@" + att.Name + "', '" + types[column.ToUpper()] + "')" + '\n');
                            }

                            // Removes the leading comma from each list; a row without attributes
                            // makes Remove throw into the outer catch.
                            colStr = colStr.Remove(0,1);
                            attStr = attStr.Remove(0,1);

                            bulUpdate.Replace("@Columns", colStr.ToString());

                            bulUpdate.Replace("@Attributes", attStr.ToString());

                            try
                            {
                                // The finished batch reads, for example, DECLARE @xml xml SET @xml
                                // = '<Cty Code="AB"/>' then INSERT INTO dbo.Country (Cty_Code)
                                // SELECT Node.Attribute.value('@Code', 'NVARCHAR(3)') FROM
                                // @xml.nodes('Cty') AS Node(Attribute), sent as one command per
                                // row.
                                SqlCommand cmd = new SqlCommand(bulUpdate.ToString(), conn);

                                cmd.ExecuteNonQuery();
                            }
                            catch (SqlException ex)
                            {
                                // SQL errors for a row are logged and the next row is tried.
                                ToLog(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ToLog(ex.Message);
                }
            }
            // Exceptions inside the loop are all caught, so a failing row does not keep the loop
            // from reaching this Close.
            conn.Close();
        }
    }
}
