/*
 * Runs the dbcreate entry point and the eShopDatabase class against named servers, then reads each
 * server's catalogue back through SMO's Server, Database and Table objects. Each test uses its own
 * server name, so one test's catalogue and shop numbering never affect another's. Registration
 * numbers the shops on a server: Main answers that number, and the database is the given name with
 * the number appended, such as Shop_1 and then Shop_2. The last test instead connects with a SQL
 * login to the in-process TDS listener on a free port and compares the exact T-SQL batches that
 * LoadDictionary sends.
 */
using System;
using System.IO;
using System.Linq;
using dbcreate;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Xunit;

namespace Tests
{
    public class DbCreateTests
    {
        /// <summary>
        /// The schema XML sits next to the test assembly; Created and the Main tests read it as is,
        /// and the update test edits its text.
        /// </summary>
        private static readonly string SchemaPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.xml");

        private static int Main(params string[] args)
        {
            // Calls Main through the assembly entry point and casts the result, so the program's
            // Main must take string[] and return int.
            return (int)typeof(eShopDatabase).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private static Database Catalogue(string server, string database)
        {
            // The tests expect null here for a database that does not exist or has been dropped.
            return new Server(new ServerConnection(server)).Databases[database];
        }

        private static eShopDatabase Created(string server)
        {
            // Constructing the object registers the shop, so the database is named Shop plus its
            // registration number; the tests read that name back as db.Name.
            eShopDatabase db = new eShopDatabase("ACME", "1234", "Acme shop", server, "Shop");
            db.Create(File.ReadAllText(SchemaPath));
            return db;
        }

        [Fact]
        public void MainWithWrongArgumentCountPrintsUsageAndReturnsZero()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Three arguments match neither accepted form (six with a Windows login, eight
                // with a SQL login), so Main prints the usage line and answers 0.
                Assert.Equal(0, Main("ACME", "shop", "1234"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.StartsWith("dbcreate.exe customername eshopname pin server dbname", output.ToString());
        }

        [Fact]
        public void MainWithWindowsLoginRegistersTheShopAndCreatesItsDatabase()
        {
            // The second shop on the same server answers 2 and gets Shop_2. The checks after this
            // compare that database with the schema: columns in declared order, identity and
            // nullability, a length of 200, indexes in order with the primary key first, and the
            // trigger, foreign key, procedure and function in schema shop.
            Assert.Equal(1, Main("ACME", "Acme shop", "1234", "main-windows", "Shop", SchemaPath));
            Assert.Equal(2, Main("ACME", "Second shop", "1234", "main-windows", "Shop", SchemaPath));
            Database database = Catalogue("main-windows", "Shop_2");
            Assert.NotNull(database.Roles["shop_role"]);
            Assert.Equal("shop_login", database.Users["shop_user"].Login);
            Assert.NotNull(database.Schemas["shop"]);
            Table product = database.Tables["Product", "shop"];
            Assert.Equal(new[] { "Id", "CategoryId", "Name", "Price", "Description" }, product.Columns.Select(c => c.Name));
            Assert.True(product.Columns["Id"].Identity);
            Assert.True(product.Columns["Description"].Nullable);
            Assert.Equal(200, product.Columns["Name"].DataType.MaximumLength);
            Assert.Equal(new[] { "PK_Product", "IX_Product_Name" }, product.Indexes.Select(i => i.Name));
            Assert.NotNull(product.Triggers["TR_Product_Insert"]);
            Assert.Equal("Category", product.ForeignKeys["FK_Product_Category"].ReferencedTable);
            Assert.StartsWith("CREATE PROCEDURE [shop].[GetProducts]", database.StoredProcedures["GetProducts", "shop"].TextHeader);
            Assert.NotNull(database.UserDefinedFunctions["ProductCount", "shop"]);
        }

        [Fact]
        public void MainFailureShowsAMessageWritesTheEventLogAndReturnsZero()
        {
            string eventLog = Path.Combine(Path.GetTempPath(), "dbcreate-eventlog-" + Guid.NewGuid());
            // Points Mono's local event log at a fresh folder of files so the test can read the
            // one entry written. The variable is cleared afterwards so later tests log as usual.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            bool shown = false;
            // Closes the error box that the failure shows, which would otherwise block Main; shown
            // proves that a box appeared.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 };
            closer.Tick += delegate
            {
                foreach (System.Windows.Forms.Form box in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
                {
                    shown = true;
                    box.Close();
                }
            };
            closer.Start();
            try
            {
                // A schema path that does not exist makes creation fail, yet Main still answers 0
                // instead of throwing.
                Assert.Equal(0, Main("ACME", "Acme shop", "1234", "main-failure", "Shop", "missing.xml"));
            }
            finally
            {
                closer.Dispose();
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
            Assert.True(shown);
            // Single fails if the failure wrote no entry or more than one.
            string entry = File.ReadAllText(Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories).Single());
            Assert.Contains("Source: CDN e-Sklep 2.0", entry);
            Assert.Contains("missing.xml", entry);
        }

        [Fact]
        public void MainWithSqlLoginTakesTheSchemaFromTheLastArgument()
        {
            // With eight arguments, the schema path comes last, after the login and password.
            Assert.Equal(1, Main("ACME", "Acme shop", "1234", "main-sql", "Shop", "sa", "secret", SchemaPath));
            Assert.NotNull(Catalogue("main-sql", "Shop_1").Tables["Category", "shop"]);
        }

        [Fact]
        public void UpdateAddsAltersAndDropsWhatTheSchemaChanged()
        {
            eShopDatabase db = Created("update");
            string schema = File.ReadAllText(SchemaPath);
            int categoryStart = schema.IndexOf("<table name=\"Category\"");
            // Edits the schema text: removes the Category table element, widens Name from 200 to
            // 250, renames the primary key, and adds an int Stock column and a three-character
            // Code column before Description.
            schema = schema.Remove(categoryStart, schema.IndexOf("<table name=\"Product\"") - categoryStart)
                .Replace("length=\"200\"", "length=\"250\"")
                .Replace("\"PK_Product\"", "\"PK_Product_Id\"")
                .Replace("<column name=\"Description\"", "<column name=\"Stock\" type=\"int\" />\n<column name=\"Code\" type=\"char\" length=\"3\" />\n<column name=\"Description\"");
            // Cuts from the opening foreignkeys tag through its closing tag; 14 is the length of
            // that closing tag, added so the tag itself goes too.
            schema = schema.Remove(schema.IndexOf("<foreignkeys>"), schema.IndexOf("</foreignkeys>") + 14 - schema.IndexOf("<foreignkeys>"));

            // Update compares the new schema with what exists on the server and logs each change
            // it makes.
            db.Update(schema);

            Database database = Catalogue("update", db.Name);
            Table product = database.Tables["Product", "shop"];
            Assert.Null(database.Tables["Category", "shop"]);
            Assert.Equal(0, product.ForeignKeys.Count);
            Assert.Equal(250, product.Columns["Name"].DataType.MaximumLength);
            // Stock is added to a table that already exists, and the test expects it to carry a
            // default constraint of 0.
            Assert.Equal("0", product.Columns["Stock"].DefaultConstraint.Text);
            Assert.Equal(SqlDataType.Char, product.Columns["Code"].DataType.SqlDataType);
            // The renamed primary key takes the old one's place, still ahead of IX_Product_Name.
            Assert.Equal(new[] { "PK_Product_Id", "IX_Product_Name" }, product.Indexes.Select(i => i.Name));
            Assert.Contains("Altering column: Name - Done", db.Log.ToString());
            Assert.Contains("Dropping table: Category - Done", db.Log.ToString());
        }

        [Fact]
        public void DropRemovesTheShopDatabase()
        {
            eShopDatabase db = Created("drop");
            db.Drop();
            Assert.Null(Catalogue("drop", db.Name));
            Assert.Contains("Dropping database: " + db.Name + " - Done", db.Log.ToString());
        }

        [Fact]
        public void CloneCopiesTheDatabaseAndLeavesTheSourceUntouched()
        {
            eShopDatabase db = Created("clone");
            db.Clone("ShopCopy");
            Database copy = Catalogue("clone", "ShopCopy");
            Assert.NotNull(copy.Tables["Category", "shop"]);
            // Dropping a table in the copy must leave the source's table in place, which shows
            // that Clone makes a separate database.
            copy.Tables["Product", "shop"].Drop();
            Assert.NotNull(Catalogue("clone", db.Name).Tables["Product", "shop"]);

            db.Drop();
            // Once the source is dropped, Clone throws and leaves no partial target behind.
            Assert.ThrowsAny<Exception>(() => db.Clone("ShopCopy2"));
            Assert.Null(Catalogue("clone", "ShopCopy2"));
        }

        [Fact]
        public void FailedRegistrationThrowsBeforeAnyShopDatabaseIsMade()
        {
            // Removing this configuration database leaves registration nothing to work with, so
            // both the Windows-login and SQL-login constructors must throw before any shop
            // database exists.
            Catalogue("unregistered", "CDNeSklep_Konfiguracja").Drop();
            Assert.ThrowsAny<Exception>(() => new eShopDatabase("ACME", "1234", "Acme shop", "unregistered", "Shop"));
            Assert.ThrowsAny<Exception>(() => new eShopDatabase("ACME", "1234", "Acme shop", "unregistered", "Shop", "sa", "secret"));
        }

        [Fact]
        public void ExecuteSqlScriptRunsTheFileAndLogsAMissingOne()
        {
            eShopDatabase db = Created("script");
            string script = Path.GetTempFileName();
            // The script changes the user's login so that its effect can be read from the
            // catalogue.
            File.WriteAllText(script, "ALTER USER [shop_user] WITH LOGIN = [other_login]\r\n");
            db.ExecuteSQLScript(script);
            File.Delete(script);
            Assert.Equal("other_login", Catalogue("script", db.Name).Users["shop_user"].Login);

            // Run again after the file has been deleted, the method logs an error instead of
            // throwing.
            db.ExecuteSQLScript(script);
            Assert.Contains("Error while executing SQL script", db.Log.ToString());
        }

        [Fact]
        public void SaveLogAndSaveSqlScriptWriteWhatCreateDid()
        {
            eShopDatabase db = Created("save");
            string log = Path.GetTempFileName(), script = Path.GetTempFileName();
            db.SaveLog(log);
            db.SaveSqlScript(script);
            // The log and the script are written from what Create already did, without running
            // anything again.
            Assert.Contains("Creating index:PK_Product - Done", File.ReadAllText(log));
            Assert.Contains("CREATE TABLE [shop].[Product](", File.ReadAllText(script));
            Assert.Contains("CREATE INDEX [IX_Product_Name] ON [shop].[Product] ([Name] ASC)", File.ReadAllText(script));
        }

        [Fact]
        public void LoadDictionarySendsARowABatchAndSkipsARowWithoutItsColumn()
        {
            SqlServerTds.Server tds = new SqlServerTds.Server(0);
            tds.Start();
            try
            {
                // Connects with a SQL login to the listener on the port it picked. The connection
                // string's initial catalog must be the registered database name.
                eShopDatabase db = new eShopDatabase("ACME", "1234", "Acme shop", "127.0.0.1," + tds.Port, "Dict", "sa", "secret");
                Assert.Equal(db.Name, new System.Data.SqlClient.SqlConnectionStringBuilder(db.ConnectionString).InitialCatalog);
                db.Create("<database><schemas><schema name=\"dict\" /></schemas><tables><table name=\"Unit\" schema=\"dict\"><columns>"
                    + "<column name=\"Unit_Code\" type=\"nvarchar\" length=\"10\" /><column name=\"Unit_Rate\" type=\"decimal\" precision=\"18\" scale=\"2\" />"
                    + "</columns></table></tables></database>");

                // Attributes map to columns by prefixing the element name, so Code becomes
                // Unit_Code. The m row's Weight has no Unit_Weight column, so that row is skipped
                // and logged. The group holding the l row is marked Identity on.
                db.LoadDictionary("<dictionary><dict.Unit><Unit Code=\"kg\" Rate=\"1.50\" /><Unit Code=\"m\" Weight=\"2\" /><Unit Code=\"O'k\" Rate=\"2\" /></dict.Unit>"
                    + "<dict.Unit Identity=\"on\"><Unit Code=\"l\" /></dict.Unit></dictionary>");

                // Each row is sent as its own batch. The row is embedded in an xml variable, with
                // the apostrophe in O'k escaped as &apos; so the SQL string literal stays closed.
                // Each attribute is read back with value(), typed from its column, as NVARCHAR(10)
                // and DECIMAL(18,2). Only attributes that are present are inserted, so the l row
                // names Unit_Code alone, between IDENTITY_INSERT ON and OFF.
                Assert.Equal(new[]
                {
                    "DECLARE @xml xml SET @xml = '<Unit Code=\"kg\" Rate=\"1.50\" />'\nINSERT INTO dict.Unit (Unit_Code,Unit_Rate) SELECT Node.Attribute.value('@Code', 'NVARCHAR(10)')\n"
                        + ",Node.Attribute.value('@Rate', 'DECIMAL(18,2)')\n FROM @xml.nodes('Unit') AS Node(Attribute)\n",
                    "DECLARE @xml xml SET @xml = '<Unit Code=\"O&apos;k\" Rate=\"2\" />'\nINSERT INTO dict.Unit (Unit_Code,Unit_Rate) SELECT Node.Attribute.value('@Code', 'NVARCHAR(10)')\n"
                        + ",Node.Attribute.value('@Rate', 'DECIMAL(18,2)')\n FROM @xml.nodes('Unit') AS Node(Attribute)\n",
                    "DECLARE @xml xml SET @xml = '<Unit Code=\"l\" />'\nSET IDENTITY_INSERT dict.Unit ON INSERT INTO dict.Unit (Unit_Code) SELECT Node.Attribute.value('@Code', 'NVARCHAR(10)')\n"
                        + " FROM @xml.nodes('Unit') AS Node(Attribute) SET IDENTITY_INSERT dict.Unit OFF\n"
                }, tds.Batches);
                // The skipped row is logged as its XML, then a colon, then an exception whose
                // message starts with "The given key".
                Assert.Matches("<Unit Code=\"m\" Weight=\"2\" /> : \\S+\\s+The given key", db.Log.ToString());
            }
            finally
            {
                tds.Stop();
            }
        }
    }
}
