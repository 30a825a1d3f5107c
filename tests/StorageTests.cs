/*
 * Runs the SQLite wrapper, Database and SQLiteDataTable, against in-memory databases and real
 * files, and PersistentStorage against a simulated firmware layer whose CardInserted flag and
 * IsMounted query the tests set and read. Query results are read back through ReadRecord, which
 * takes the column first and the row second. Tests that set CardInserted put it back to false,
 * because the flag is static and the other storage tests share it.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using RENVABEX.Premium.IO;
using RENVABEX.Premium.SQLite;
using RENVABEX.Premium.System;
using Xunit;
using Storage = Firmware.RENVABEX_Premium_IO_PersistentStorage;

namespace RENVABEX.Tests
{
    public class StorageTests
    {
        [Fact]
        public void DatabaseRunsStatementsAndQueriesIntoATable()
        {
            Database db = new Database();
            // ":memory:" is SQLite's name for a database held only in memory and discarded on
            // Close.
            db.Open(":memory:");
            db.ExecuteNonQuery("CREATE TABLE parts (id INTEGER, name TEXT, weight REAL)");
            db.ExecuteNonQuery("INSERT INTO parts VALUES (1, 'bolt', 2.5)");
            db.ExecuteNonQuery("INSERT INTO parts VALUES (2, 'nut', NULL)");
            db.ExecuteNonQuery("UPDATE parts SET name = 'washer' WHERE id = 2");

            // ExecuteQuery copies the results into a table that stays readable after Close.
            // ColumnOriginNames gives the source column, so the alias label is reported as name.
            SQLiteDataTable table = db.ExecuteQuery("SELECT id, name AS label, weight FROM parts ORDER BY id");
            db.Close();

            Assert.Equal(2, table.Rows);
            Assert.Equal(new[] { "id", "name", "weight" }, table.ColumnOriginNames);
            // ReadRecord takes the column and then the row, so (1, 0) is the name in the first
            // row. Integers, text and reals come back as their own types, and the SQL NULL in the
            // second row comes back as a C# null.
            Assert.Equal(1, table.ReadRecord(0, 0));
            Assert.Equal("bolt", table.ReadRecord(1, 0));
            Assert.Equal(2.5, table.ReadRecord(2, 0));
            Assert.Equal("washer", table.ReadRecord(1, 1));
            Assert.Null(table.ReadRecord(2, 1));
        }

        [Fact]
        public void DatabaseFileKeepsItsRowsWhenOpenedAgain()
        {
            // The file is created under a relative name while the current directory points at a
            // temporary folder, then reopened by its full path there. This shows that relative
            // names resolve against the process's current directory and that rows survive Close.
            string folder = Directory.CreateTempSubdirectory("renvabex-sqlite").FullName;
            string previous = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = folder;
                Database db = new Database();
                db.Open("log.db");
                db.ExecuteNonQuery("CREATE TABLE log (entry TEXT)");
                db.ExecuteNonQuery("INSERT INTO log VALUES ('started')");
                db.Close();
                Environment.CurrentDirectory = previous;

                db.Open(Path.Combine(folder, "log.db"));
                SQLiteDataTable table = db.ExecuteQuery("SELECT entry FROM log");
                db.Close();

                Assert.Equal(1, table.Rows);
                Assert.Equal("started", table.ReadRecord(0, 0));
            }
            finally
            {
                // Restores the directory first, even after a failed assertion, so the folder is no
                // longer current when it and the database file inside it are deleted.
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DatabaseReportsItsFailures()
        {
            Database db = new Database();
            // Before Open, both execute methods throw SQLiteException; the non-query message is
            // fixed text.
            Assert.Equal("SQLite database is not open.", Assert.Throws<SQLiteException>(() => db.ExecuteNonQuery("SELECT 1")).Message);
            Assert.Throws<SQLiteException>(() => db.ExecuteQuery("SELECT 1"));

            string missing = Path.Combine(Path.GetTempPath(), "renvabex-no-such-folder", "x.db");
            // A file in a folder that does not exist cannot be opened, and the message ends with
            // the path as given.
            Assert.Equal("Could not open database file: " + missing, Assert.Throws<SQLiteException>(() => db.Open(missing)).Message);

            db.Open(":memory:");
            // SQL errors carry SQLite's own message, and the static GetLastError returns the
            // message of the latest failure.
            Assert.Equal("near \"TABL\": syntax error", Assert.Throws<SQLiteException>(() => db.ExecuteNonQuery("CREATE TABL x (a)")).Message);
            Assert.Equal("no such table: missing", Assert.Throws<SQLiteException>(() => db.ExecuteQuery("SELECT * FROM missing")).Message);
            Assert.Equal("no such table: missing", Database.GetLastError());
            db.Close();
        }

        [Fact]
        public void DataTableSetsAndReadsRecordsOnlyWithinItsRowsAndColumns()
        {
            // With two columns and no rows, SetRecord fails by returning false rather than
            // throwing.
            SQLiteDataTable table = new SQLiteDataTable(2, new[] { "a", "b" });
            Assert.False(table.SetRecord(0, 0, 1));

            // After one AddRow only row 0 exists, so column 2 and row 1 are both out of range.
            // Reading outside the table, or a cell that was never set, yields null.
            table.AddRow();
            Assert.True(table.SetRecord(1, 0, "x"));
            Assert.False(table.SetRecord(2, 0, "y"));
            Assert.False(table.SetRecord(0, 1, "y"));
            Assert.Equal("x", table.ReadRecord(1, 0));
            Assert.Null(table.ReadRecord(0, 0));
            Assert.Null(table.ReadRecord(2, 0));
            Assert.Null(table.ReadRecord(1, 1));
        }

        [Fact]
        public void SdCardStorageMountsOnlyWithACardIn()
        {
            // Without a card, detection reports false and mounting throws
            // InvalidOperationException, leaving nothing mounted under "SD".
            Storage.CardInserted = false;
            Assert.False(PersistentStorage.DetectSDCard());
            PersistentStorage sd = new PersistentStorage("SD");
            Assert.Throws<InvalidOperationException>(() => sd.MountFileSystem());
            Assert.False(Storage.IsMounted("SD"));

            Storage.CardInserted = true;
            Assert.True(PersistentStorage.DetectSDCard());
            sd.MountFileSystem();
            Assert.True(Storage.IsMounted("SD"));
            // Unmount removes the mount; the flag is reset at the end because other tests read it.
            sd.UnmountFileSystem();
            Assert.False(Storage.IsMounted("SD"));
            sd.Dispose();
            Storage.CardInserted = false;
        }

        [Fact]
        public void UsbMassStorageUnitMounts()
        {
            // The mount name joins the device's first two constructor arguments and the unit
            // number: unit 2 mounts as "USB:7:1:2", and the constructor without a unit uses unit
            // 0. Mounting one unit leaves the others unmounted.
            USBH_Device stick = new USBH_Device(7, 1, USBH_DeviceType.MassStorage, 0x0781, 0x5567, 1);
            PersistentStorage first = new PersistentStorage(stick);
            PersistentStorage third = new PersistentStorage(stick, 2);

            third.MountFileSystem();
            Assert.True(Storage.IsMounted("USB:7:1:2"));
            Assert.False(Storage.IsMounted("USB:7:1:0"));
            first.MountFileSystem();
            Assert.True(Storage.IsMounted("USB:7:1:0"));
            first.Dispose();
            third.Dispose();
        }

        [Fact]
        public void DisposeAndFinalizerReleaseTheStorage()
        {
            Storage.CardInserted = true;
            PersistentStorage sd = new PersistentStorage("SD");
            sd.MountFileSystem();
            // Dispose unmounts. A disposed object refuses to mount with ObjectDisposedException,
            // and a second Dispose is accepted.
            sd.Dispose();
            Assert.False(Storage.IsMounted("SD"));
            Assert.Throws<ObjectDisposedException>(() => sd.MountFileSystem());
            sd.Dispose();
            Storage.CardInserted = false;

            // The helper creates and mounts the USB storage and never disposes it; once it is
            // collected and pending finalizers have run, the finalizer has unmounted it.
            MountAndDrop(new USBH_Device(9, 0, USBH_DeviceType.MassStorage, 1, 1, 1));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(Storage.IsMounted("USB:9:0:0"));
        }

        /// <summary>
        /// NoInlining keeps the only reference to the storage inside this method's frame, so once
        /// the method returns nothing keeps the object reachable and the garbage collector can
        /// finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MountAndDrop(USBH_Device device)
        {
            new PersistentStorage(device).MountFileSystem();
            Assert.True(Storage.IsMounted("USB:9:0:0"));
        }
    }
}
