// Stand-in for the SMO objects that SQL Server holds in a database (roles, users, schemas, tables
// with their columns, indexes, triggers and foreign keys, procedures and functions), kept in memory.
using System;
using System.Collections.Specialized;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum SqlDataType
    {
        None, BigInt, Binary, Bit, Char, DateTime, Decimal, Float, Image, Int, Money, NChar, NText, NVarChar,
        NVarCharMax, Real, SmallDateTime, SmallInt, SmallMoney, Text, Timestamp, TinyInt, UniqueIdentifier,
        VarBinary, VarBinaryMax, VarChar, VarCharMax
    }

    public enum IndexKeyType { None, DriPrimaryKey, DriUniqueKey }

    public enum ForeignKeyAction { NoAction, Cascade, SetNull, SetDefault }

    public enum ObjectPermission { Execute }

    public class ObjectPermissionSet
    {
        public ObjectPermissionSet(ObjectPermission permission)
        {
        }
    }

    [Serializable]
    public class DataType
    {
        /// <summary>
        /// Numeric types carry SQL Server's default precision (int 10, decimal 18, ...); others 0.
        /// None names no type and throws.
        /// </summary>
        public DataType(SqlDataType sqlDataType)
        {
            if (sqlDataType == SqlDataType.None)
                throw new ArgumentException("No data type is named by None.", "sqlDataType");
            SqlDataType = sqlDataType;
            switch (sqlDataType)
            {
                case SqlDataType.Bit: NumericPrecision = 1; break;
                case SqlDataType.TinyInt: NumericPrecision = 3; break;
                case SqlDataType.SmallInt: NumericPrecision = 5; break;
                case SqlDataType.Int: NumericPrecision = 10; break;
                case SqlDataType.BigInt: NumericPrecision = 19; break;
                case SqlDataType.Decimal: NumericPrecision = 18; break;
                case SqlDataType.Real: NumericPrecision = 24; break;
                case SqlDataType.Float: NumericPrecision = 53; break;
            }
        }

        public SqlDataType SqlDataType { get; private set; }

        public int MaximumLength { get; set; }

        public int NumericPrecision { get; set; }

        public int NumericScale { get; set; }

        public override string ToString()
        {
            string name = "[" + SqlDataType.ToString().ToLower() + "]";
            if (SqlDataType == SqlDataType.Decimal)
                return name + "(" + NumericPrecision + ", " + NumericScale + ")";
            if (MaximumLength != 0)
                return name + "(" + (MaximumLength == -1 ? "max" : MaximumLength.ToString()) + ")";
            return name;
        }
    }

    public class ScriptingOptions
    {
        public bool DriAll { get; set; }

        public bool Indexes { get; set; }

        public bool Triggers { get; set; }

        public bool IncludeHeaders { get; set; }

        public bool Default { get; set; }
    }

    [Serializable]
    public class DatabaseRole : SmoObject
    {
        private readonly Database parent;

        internal readonly StringCollection Members = new StringCollection();

        public DatabaseRole(Database database, string name)
            : base(name)
        {
            parent = database;
        }

        internal override SmoCollection Siblings
        {
            get { return parent.Roles; }
        }
    }

    [Serializable]
    public class User : SmoObject
    {
        private readonly Database parent;

        public User(Database database, string name)
            : base(name)
        {
            parent = database;
        }

        public string Login { get; set; }

        internal override SmoCollection Siblings
        {
            get { return parent.Users; }
        }

        public void AddToRole(string role)
        {
            if (parent.Roles[role] == null)
                throw new InvalidOperationException("Role '" + role + "' does not exist.");
            parent.Roles[role].Members.Add(Name);
        }
    }

    [Serializable]
    public class Schema : SmoObject
    {
        private readonly Database parent;

        public Schema(Database database, string name)
            : base(name)
        {
            parent = database;
            Owner = "dbo";
        }

        public string Owner { get; set; }

        internal override SmoCollection Siblings
        {
            get { return parent.Schemas; }
        }
    }

    /// <summary>
    /// A procedure or function, kept as the header and body texts it was created with.
    /// </summary>
    [Serializable]
    public abstract class ScriptedObject : SchemaObject
    {
        protected readonly Database parent;

        protected ScriptedObject(Database database, string name, string schema)
            : base(name, schema)
        {
            parent = database;
        }

        public string TextHeader { get; set; }

        public string TextBody { get; set; }
    }

    [Serializable]
    public class StoredProcedure : ScriptedObject
    {
        internal readonly StringCollection ExecuteGrantees = new StringCollection();

        public StoredProcedure(Database database, string name, string schema)
            : base(database, name, schema)
        {
        }

        internal override SmoCollection Siblings
        {
            get { return parent.StoredProcedures; }
        }

        /// <summary>
        /// The permission set is ignored in this stub: every grantee is recorded as an Execute
        /// grantee, whereas SMO grants exactly the permissions the set holds.
        /// </summary>
        public void Grant(ObjectPermissionSet permission, string granteeName)
        {
            ExecuteGrantees.Add(granteeName);
        }
    }

    [Serializable]
    public class UserDefinedFunction : ScriptedObject
    {
        public UserDefinedFunction(Database database, string name, string schema)
            : base(database, name, schema)
        {
        }

        internal override SmoCollection Siblings
        {
            get { return parent.UserDefinedFunctions; }
        }
    }

    [Serializable]
    public class Table : SchemaObject
    {
        private readonly Database parent;

        public Table(Database database, string name, string schema)
            : base(name, schema)
        {
            parent = database;
            Columns = new SmoCollection<Column>();
            Indexes = new SmoCollection<Index>();
            Triggers = new SmoCollection<Trigger>();
            ForeignKeys = new SmoCollection<ForeignKey>();
        }

        public SmoCollection<Column> Columns { get; private set; }

        public SmoCollection<Index> Indexes { get; private set; }

        public SmoCollection<Trigger> Triggers { get; private set; }

        public SmoCollection<ForeignKey> ForeignKeys { get; private set; }

        internal override SmoCollection Siblings
        {
            get { return parent.Tables; }
        }

        internal string QuotedName
        {
            get { return "[" + Schema + "].[" + Name + "]"; }
        }

        /// <summary>
        /// The table is created with the columns added to it.
        /// </summary>
        public override void Create()
        {
            if (Columns.Count == 0)
                throw new InvalidOperationException("Table " + QuotedName + " must have at least one column.");
            base.Create();
            foreach (Column column in Columns)
                column.State = SqlSmoState.Existing;
        }

        /// <summary>
        /// Drops the foreign keys marked for drop.
        /// </summary>
        public override void Alter()
        {
            // Only foreign keys marked for drop are acted on in this stub; SMO's Alter also
            // applies other pending changes to the table, such as newly added columns or indexes.
            foreach (ForeignKey foreignKey in ForeignKeys.Where(k => k.State == SqlSmoState.ToBeDropped).ToList())
                foreignKey.Drop();
        }

        /// <summary>
        /// The table's CREATE TABLE, then as the options ask: default constraints (Default), indexes
        /// and keys (Indexes), triggers (Triggers) and foreign keys (DriAll).
        /// </summary>
        public StringCollection Script(ScriptingOptions options)
        {
            StringCollection script = new StringCollection();
            if (options.IncludeHeaders)
                script.Add("/****** Object:  Table " + QuotedName + " ******/");
            // Identity columns are always scripted as IDENTITY(1,1) here, since this stub has no
            // seed or increment, unlike SMO's Column with IdentitySeed and IdentityIncrement.
            script.Add("CREATE TABLE " + QuotedName + "(" + Environment.NewLine + String.Join("," + Environment.NewLine,
                Columns.Select(c => "\t[" + c.Name + "] " + c.DataType + (c.Identity ? " IDENTITY(1,1)" : "") + (c.Nullable ? " NULL" : " NOT NULL"))) + Environment.NewLine + ")");
            if (options.Default)
                foreach (Column column in Columns.Where(c => c.DefaultConstraint != null))
                    script.Add("ALTER TABLE " + QuotedName + " ADD DEFAULT (" + column.DefaultConstraint.Text + ") FOR [" + column.Name + "]");
            if (options.Indexes)
                foreach (Index index in Indexes)
                {
                    string columns = "(" + String.Join(", ", index.IndexedColumns.Select(c => "[" + c.Name + "]" + (c.Descending ? " DESC" : " ASC"))) + ")";
                    if (index.IndexKeyType == IndexKeyType.None)
                        script.Add("CREATE " + (index.IsUnique ? "UNIQUE " : "") + "INDEX [" + index.Name + "] ON " + QuotedName + " " + columns);
                    else
                        script.Add("ALTER TABLE " + QuotedName + " ADD CONSTRAINT [" + index.Name + "] " + (index.IndexKeyType == IndexKeyType.DriPrimaryKey ? "PRIMARY KEY " : "UNIQUE ") + columns);
                }
            if (options.Triggers)
                foreach (Trigger trigger in Triggers)
                    script.Add(trigger.TextHeader + Environment.NewLine + trigger.TextBody);
            // Foreign keys are scripted without their UpdateAction and DeleteAction in this stub,
            // whereas SMO adds ON UPDATE and ON DELETE clauses for actions other than NoAction.
            if (options.DriAll)
                foreach (ForeignKey key in ForeignKeys)
                    script.Add("ALTER TABLE " + QuotedName + " ADD CONSTRAINT [" + key.Name + "] FOREIGN KEY(" + String.Join(", ", key.Columns.Select(c => "[" + c.Name + "]")) + ") REFERENCES [" + key.ReferencedTableSchema + "].[" + key.ReferencedTable + "] (" + String.Join(", ", key.Columns.Select(c => "[" + c.ReferencedColumn + "]")) + ")");
            return script;
        }
    }

    [Serializable]
    public class Column : SmoObject
    {
        private readonly Table parent;

        public Column(Table table, string name, DataType dataType)
            : base(name)
        {
            parent = table;
            DataType = dataType;
        }

        public DataType DataType { get; set; }

        public bool Nullable { get; set; }

        public bool Identity { get; set; }

        public DefaultConstraint DefaultConstraint { get; private set; }

        internal override SmoCollection Siblings
        {
            get { return parent.Columns; }
        }

        public DefaultConstraint AddDefaultConstraint()
        {
            return DefaultConstraint = new DefaultConstraint();
        }
    }

    [Serializable]
    public class DefaultConstraint
    {
        public string Text { get; set; }
    }

    [Serializable]
    public class Index : SmoObject
    {
        private readonly Table parent;

        public Index(Table table, string name)
            : base(name)
        {
            parent = table;
            IndexedColumns = new SmoCollection<IndexedColumn>();
        }

        public bool IsUnique { get; set; }

        public IndexKeyType IndexKeyType { get; set; }

        public SmoCollection<IndexedColumn> IndexedColumns { get; private set; }

        internal override SmoCollection Siblings
        {
            get { return parent.Indexes; }
        }
    }

    [Serializable]
    public class IndexedColumn : SmoObject
    {
        private readonly Index parent;

        public IndexedColumn(Index index, string name, bool descending)
            : base(name)
        {
            parent = index;
            Descending = descending;
        }

        public bool Descending { get; set; }

        internal override SmoCollection Siblings
        {
            get { return parent.IndexedColumns; }
        }
    }

    [Serializable]
    public class Trigger : SmoObject
    {
        private readonly Table parent;

        public Trigger(Table table, string name)
            : base(name)
        {
            parent = table;
        }

        public string TextHeader { get; set; }

        public string TextBody { get; set; }

        internal override SmoCollection Siblings
        {
            get { return parent.Triggers; }
        }
    }

    [Serializable]
    public class ForeignKey : SmoObject
    {
        private readonly Table parent;

        public ForeignKey(Table table, string name)
            : base(name)
        {
            parent = table;
            Columns = new SmoCollection<ForeignKeyColumn>();
        }

        public string ReferencedTable { get; set; }

        public string ReferencedTableSchema { get; set; }

        public ForeignKeyAction UpdateAction { get; set; }

        public ForeignKeyAction DeleteAction { get; set; }

        public SmoCollection<ForeignKeyColumn> Columns { get; private set; }

        internal override SmoCollection Siblings
        {
            get { return parent.ForeignKeys; }
        }

        /// <summary>
        /// The key is dropped by the table's next Alter.
        /// </summary>
        public void MarkForDrop(bool dropOnAlter)
        {
            State = dropOnAlter ? SqlSmoState.ToBeDropped : SqlSmoState.Existing;
        }
    }

    [Serializable]
    public class ForeignKeyColumn : SmoObject
    {
        private readonly ForeignKey parent;

        public ForeignKeyColumn(ForeignKey foreignKey, string name, string referencedColumn)
            : base(name)
        {
            parent = foreignKey;
            ReferencedColumn = referencedColumn;
        }

        public string ReferencedColumn { get; private set; }

        internal override SmoCollection Siblings
        {
            get { return parent.Columns; }
        }
    }
}
