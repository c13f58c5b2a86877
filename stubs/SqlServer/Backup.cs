// Stand-in for SMO's Backup and Restore: a backup keeps an in-memory copy of the database, with its
// logical files <name> and <name>_log, under its device path on that server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum BackupActionType { Database, Files, Log }

    public enum RestoreActionType { Database, Files, OnlinePage, OnlineFiles, Log }

    public enum BackupTruncateLogType { TruncateOnly, NoTruncate, Truncate }

    public enum DeviceType { LogicalDevice, Tape, File, Pipe, VirtualDevice, Url }

    public class BackupDeviceItem
    {
        /// <summary>
        /// The device type is ignored here, unlike SMO, which keeps it as DeviceType; devices are
        /// told apart by name alone.
        /// </summary>
        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }

    public class RelocateFile
    {
        /// <summary>
        /// The physical name is dropped here, unlike SMO, which keeps it as PhysicalFileName.
        /// </summary>
        public RelocateFile(string logicalFileName, string physicalFileName)
        {
            LogicalFileName = logicalFileName;
        }

        internal string LogicalFileName { get; private set; }
    }

    public class Backup
    {
        private byte[] image;

        private string[] logicalFiles;

        public Backup()
        {
            Devices = new List<BackupDeviceItem>();
        }

        public BackupActionType Action { get; set; }

        public string Database { get; set; }

        public List<BackupDeviceItem> Devices { get; private set; }

        public bool Initialize { get; set; }

        public bool Checksum { get; set; }

        public bool ContinueAfterError { get; set; }

        public bool Incremental { get; set; }

        public BackupTruncateLogType LogTruncation { get; set; }

        /// <summary>
        /// Action, Initialize, Incremental, Checksum and LogTruncation are ignored in this stub:
        /// each call stores a full copy of the database and replaces any earlier backup on the same
        /// device, whereas SMO honours these settings.
        /// </summary>
        public void SqlBackup(Server server)
        {
            Database database = server.Databases[Database];
            if (database == null || Devices.Count == 0)
                throw new InvalidOperationException("Backup of database '" + Database + "' failed.");
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, database);
                image = stream.ToArray();
            }
            logicalFiles = new[] { Database, Database + "_log" };
            foreach (BackupDeviceItem device in Devices)
                server.Backups[device.Name] = this;
        }

        internal Database Restore(Server server, string name, IEnumerable<RelocateFile> relocateFiles)
        {
            RelocateFile unknown = relocateFiles.FirstOrDefault(f => !logicalFiles.Contains(f.LogicalFileName));
            if (unknown != null)
                throw new InvalidOperationException("Logical file '" + unknown.LogicalFileName + "' is not part of the backup of database '" + logicalFiles[0] + "'.");
            using (MemoryStream stream = new MemoryStream(image))
            {
                Database database = (Database)new BinaryFormatter().Deserialize(stream);
                database.Parent = server;
                database.Name = name;
                return database;
            }
        }
    }

    public class Restore
    {
        public Restore()
        {
            Devices = new List<BackupDeviceItem>();
            RelocateFiles = new List<RelocateFile>();
        }

        public RestoreActionType Action { get; set; }

        public string Database { get; set; }

        public List<BackupDeviceItem> Devices { get; private set; }

        public List<RelocateFile> RelocateFiles { get; private set; }

        /// <summary>
        /// Creates, or replaces, the database named in Database from the backup on its device.
        /// </summary>
        public void SqlRestore(Server server)
        {
            Backup backup;
            if (Devices.Count == 0 || !server.Backups.TryGetValue(Devices[0].Name, out backup))
                throw new InvalidOperationException("Restore of database '" + Database + "' failed: no backup device.");
            Database database = backup.Restore(server, Database, RelocateFiles);
            if (server.Databases[Database] != null)
                server.Databases[Database].Drop();
            database.Create();
        }
    }
}
