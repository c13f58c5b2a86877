// Stand-in for SQL Server as reached through SMO (Server, Database and the collections under them):
// one in-memory catalogue per server name, kept for as long as the process lives. It runs no T-SQL
// but the few statements that eShopDatabase builds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum SqlSmoState { Pending, Creating, Existing, ToBeDropped, Dropped }

    /// <summary>
    /// An object that Create adds to its collection and Drop removes from it.
    /// </summary>
    [Serializable]
    public abstract class SmoObject
    {
        protected SmoObject(string name)
        {
            Name = name;
            State = SqlSmoState.Creating;
        }

        public string Name { get; internal set; }

        public SqlSmoState State { get; internal set; }

        internal abstract SmoCollection Siblings { get; }

        public virtual void Create()
        {
            Siblings.Insert(this);
            State = SqlSmoState.Existing;
        }

        public void Drop()
        {
            Siblings.Items.Remove(this);
            State = SqlSmoState.Dropped;
        }

        // Changes are made on the object the collection holds, so they are kept as they are set.
        public virtual void Alter()
        {
        }
    }

    [Serializable]
    public abstract class SchemaObject : SmoObject
    {
        protected SchemaObject(string name, string schema)
            : base(name)
        {
            Schema = schema;
        }

        public string Schema { get; set; }
    }

    [Serializable]
    public class SmoCollection
    {
        internal readonly List<SmoObject> Items = new List<SmoObject>();

        public int Count
        {
            get { return Items.Count; }
        }

        internal void Insert(SmoObject item)
        {
            if (Items.Contains(item))
                return;
            SchemaObject scoped = item as SchemaObject;
            if (Items.Any(i => i.Name == item.Name && (scoped == null || ((SchemaObject)i).Schema == scoped.Schema)))
                throw new InvalidOperationException("There is already an object named '" + item.Name + "'.");
            Items.Add(item);
        }

        /// <summary>
        /// Refresh does nothing in this stub, unlike SMO, which reloads the collection from the
        /// server; here the collection is itself the catalogue.
        /// </summary>
        public void Refresh()
        {
        }
    }

    /// <summary>
    /// Enumerates its items as they stand, so dropping from it while enumerating throws, as in SMO.
    /// </summary>
    [Serializable]
    public class SmoCollection<T> : SmoCollection, IEnumerable<T> where T : SmoObject
    {
        public T this[string name]
        {
            get { return (T)Items.Find(i => i.Name == name); }
        }

        public T this[string name, string schema]
        {
            get { return (T)Items.Find(i => i.Name == name && ((SchemaObject)i).Schema == schema); }
        }

        public void Add(T item)
        {
            Insert(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.Cast<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Server
    {
        internal const string ConfigurationDatabase = "CDNeSklep_Konfiguracja";

        private static readonly Dictionary<string, Server> catalogues = new Dictionary<string, Server>();

        private readonly SmoCollection<Database> databases;

        // Backup images by device path, and the shops registered in the configuration database.
        internal readonly Dictionary<string, Backup> Backups;

        internal readonly List<string[]> Shops;

        public Server(ServerConnection connection)
        {
            lock (catalogues)
            {
                Server catalogue;
                if (catalogues.TryGetValue(connection.ServerInstance, out catalogue))
                {
                    databases = catalogue.databases;
                    Backups = catalogue.Backups;
                    Shops = catalogue.Shops;
                    return;
                }
                catalogues.Add(connection.ServerInstance, this);
                databases = new SmoCollection<Database>();
                Backups = new Dictionary<string, Backup>();
                Shops = new List<string[]>();
                new Database(this, ConfigurationDatabase).Create();
            }
        }

        public SmoCollection<Database> Databases
        {
            get { return databases; }
        }

        // The stand-in keeps no connections, so there is nothing to end.
        public void KillAllProcesses(string databaseName)
        {
        }
    }

    [Serializable]
    public class Database : SmoObject
    {
        private const string Identifier = @"\[((?:[^\]]|\]\])*)\]";

        private const string Literal = @"'((?:[^']|'')*)'";

        [NonSerialized]
        internal Server Parent;

        public Database(Server server, string name)
            : base(name)
        {
            Parent = server;
            Roles = new SmoCollection<DatabaseRole>();
            Users = new SmoCollection<User>();
            Schemas = new SmoCollection<Schema>();
            Tables = new SmoCollection<Table>();
            StoredProcedures = new SmoCollection<StoredProcedure>();
            UserDefinedFunctions = new SmoCollection<UserDefinedFunction>();
        }

        public SmoCollection<DatabaseRole> Roles { get; private set; }

        public SmoCollection<User> Users { get; private set; }

        public SmoCollection<Schema> Schemas { get; private set; }

        public SmoCollection<Table> Tables { get; private set; }

        public SmoCollection<StoredProcedure> StoredProcedures { get; private set; }

        public SmoCollection<UserDefinedFunction> UserDefinedFunctions { get; private set; }

        public string PrimaryFilePath
        {
            // A fixed path in this stub, the same for every database, whereas SMO reports the
            // folder of the database's primary data file.
            get { return @"C:\MSSQL\DATA"; }
        }

        internal override SmoCollection Siblings
        {
            get { return Parent.Databases; }
        }

        /// <summary>
        /// Runs only the shop registration call: exec procedure 'acronym','name','pin'. It answers
        /// one row with the shop's new id.
        /// </summary>
        public DataSet ExecuteWithResults(string sql)
        {
            // The procedure name is matched but ignored in this stub: each accepted call stores
            // the three literals, with doubled quotes undone, as a shop and answers the new shop
            // count as its id, whereas SQL Server runs the named procedure.
            Match call = Regex.Match(sql.Trim(), @"^exec\s+\S+\s+" + Literal + @"\s*,\s*" + Literal + @"\s*,\s*" + Literal + "$", RegexOptions.IgnoreCase);
            if (Name != Server.ConfigurationDatabase || !call.Success)
                throw new NotSupportedException("The SQL Server stand-in does not run: " + sql);
            DataTable result = new DataTable();
            result.Columns.Add("id", typeof(int));
            lock (Parent.Shops)
            {
                Parent.Shops.Add(Enumerable.Range(1, 3).Select(i => call.Groups[i].Value.Replace("''", "'")).ToArray());
                result.Rows.Add(Parent.Shops.Count);
            }
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(result);
            return dataSet;
        }

        /// <summary>
        /// Runs only ALTER TABLE [s].[t] DROP CONSTRAINT [n] and ALTER USER [u] WITH LOGIN = [l].
        /// </summary>
        public void ExecuteNonQuery(string sql)
        {
            Match dropConstraint = Regex.Match(sql.Trim(), "^ALTER TABLE " + Identifier + @"\." + Identifier + " DROP CONSTRAINT " + Identifier + "$", RegexOptions.IgnoreCase);
            Match alterUser = Regex.Match(sql.Trim(), "^ALTER USER " + Identifier + " WITH LOGIN = " + Identifier + "$", RegexOptions.IgnoreCase);
            if (dropConstraint.Success)
            {
                Table table = Tables[Unquote(dropConstraint, 2), Unquote(dropConstraint, 1)];
                SmoObject constraint = table.Indexes[Unquote(dropConstraint, 3)] ?? (SmoObject)table.ForeignKeys[Unquote(dropConstraint, 3)];
                constraint.Drop();
            }
            else if (alterUser.Success)
            {
                Users[Unquote(alterUser, 1)].Login = Unquote(alterUser, 2);
            }
            else
                throw new NotSupportedException("The SQL Server stand-in does not run: " + sql);
        }

        private static string Unquote(Match match, int group)
        {
            return match.Groups[group].Value.Replace("]]", "]");
        }

        /// <summary>
        /// An empty body in this stub, where a database has no offline state; SMO brings the
        /// database online on the server.
        /// </summary>
        public void SetOnline()
        {
        }
    }
}
