/*
 * Runs each xUnit test against its own cSQLiteDrvDatabase on a new temporary file, and the library
 * is judged by its boolean returns and the text of GetErrorMsg. xUnit builds a fresh class
 * instance per test, so the constructor opens a new file each time and Dispose closes the
 * connection and then deletes the file. Query wraps ExecuteQuery and fails the test with the
 * library's own message.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SQLiteDrvUtils;
using Xunit;

namespace SQLiteDrvUtils.Tests
{
    /// <summary>
    /// One test a job of the library, each with its error path, through cSQLiteDrvDatabase on a
    /// database file of the test's own in the temp folder.
    /// </summary>
    public class cSQLiteDrvDatabaseTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no hyphens, so no two test instances share a
        /// database file.
        /// </summary>
        private readonly string sBaseName = Path.Combine(Path.GetTempPath(), "sqlitedrv-" + Guid.NewGuid().ToString("N") + ".db");

        private readonly cSQLiteDrvDatabase db;

        public cSQLiteDrvDatabaseTests()
        {
            // The constructor that takes a file name opens the file at once, which is why the
            // first test can check bConnected without calling OpenDatabase.
            db = new cSQLiteDrvDatabase(sBaseName, 0);
        }

        public void Dispose()
        {
            // Closing comes before the delete so the connection no longer holds the file, and it
            // may already be closed by a test, which the close test shows is harmless.
            db.CloseDatabase();

            File.Delete(sBaseName);
        }

        private DataTable Query(string query)
        {
            DataTable table = new DataTable();

            // The error text is passed as the assertion message, so a failing query reports the
            // library's reason.
            Assert.True(db.ExecuteQuery(query, ref table), db.GetErrorMsg());

            return table;
        }

        [Fact]
        public void OpenDatabase_OpensTheFile_OrFailsOnAMissingFolder()
        {
            Assert.True(db.bConnected);
            Assert.Equal("", db.GetErrorMsg());
            Assert.True(File.Exists(sBaseName));

            // The GUID folder is never created, so the open must fail because the library does not
            // create missing folders.
            string sMissing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.db");
            cSQLiteDrvDatabase other = new cSQLiteDrvDatabase();

            Assert.False(other.OpenDatabase(sMissing, 0));
            Assert.False(other.bConnected);
            Assert.Equal("Error with opening database " + sMissing + "!", other.GetErrorMsg());
        }

        [Fact]
        public void CloseDatabase_Disconnects_AndASecondCallIsHarmless()
        {
            db.CloseDatabase();
            Assert.False(db.bConnected);

            db.CloseDatabase();
            Assert.False(db.bConnected);
        }

        [Fact]
        public void ExecuteNonQuery_RunsSeveralStatements_OrReportsTheQueryAndReason()
        {
            // Five statements in one string all run, not just the first.
            Assert.True(db.ExecuteNonQuery("CREATE TABLE t(id INTEGER, name TEXT); INSERT INTO t VALUES(1, 'a'); INSERT INTO t VALUES(2, 'b'); UPDATE t SET name = 'c' WHERE id = 2; DELETE FROM t WHERE id = 1;"));
            Assert.Equal("", db.GetErrorMsg());
            // Only id 2 survives the DELETE, renamed to 'c' by the UPDATE, and Single throws if
            // more than one row is left.
            Assert.Equal(new object[] { 2, "c" }, Query("SELECT id, name FROM t").Rows.Cast<DataRow>().Single().ItemArray);

            Assert.False(db.ExecuteNonQuery("INSERT INTO missing VALUES(1)"));
            // The message is the quoted query, then "!", a newline and SQLite's own reason.
            Assert.Equal("Error executing query: \"INSERT INTO missing VALUES(1)\"!\nno such table: missing", db.GetErrorMsg());
        }

        [Fact]
        public void ExecuteQuery_TypesColumnsFromTheFirstRow()
        {
            db.ExecuteNonQuery("CREATE TABLE t(i INTEGER, r REAL, s TEXT, b BLOB, n TEXT); INSERT INTO t VALUES(42, 12345678.91, 'Привет, мир', X'616263', NULL);");

            DataTable table = Query("SELECT i, r, s, b, n FROM t");

            Assert.Equal("resultTable", table.TableName);
            // Column types follow the first row's values: integer becomes int, real becomes
            // double, and text, blob and NULL all become string.
            Assert.Equal(new[] { typeof(int), typeof(double), typeof(string), typeof(string), typeof(string) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
            // A NULL in a column typed as string comes back as an empty string, not DBNull.
            Assert.Equal(new object[] { 42, 12345678.91, "Привет, мир", "abc", "" }, table.Rows[0].ItemArray);

            // A table with columns given keeps them, and its name, and gets the rows appended.
            DataTable given = new DataTable("given");
            given.Columns.Add("text", typeof(string));
            given.Rows.Add("first");

            Assert.True(db.ExecuteQuery("SELECT s FROM t", ref given));
            Assert.Equal("given", given.TableName);
            // The existing row stays first and the fetched row is appended after it.
            Assert.Equal(new object[] { "first", "Привет, мир" }, given.Rows.Cast<DataRow>().Select(r => r[0]));

            Assert.Empty(Query("SELECT i FROM t WHERE i < 0").Rows);

            // A statement that gives no rows runs once.
            Assert.Empty(Query("INSERT INTO t(i) VALUES(7)").Rows);
            // The count is 2, the first row plus the row with 7, so the INSERT ran once; a second
            // run would give 3.
            Assert.Equal(2, Query("SELECT count(*) FROM t").Rows[0][0]);

            // The misspelled keyword fails while the statement is prepared, and the message says
            // "preparing" rather than "executing".
            Assert.False(db.ExecuteQuery("SELEC i FROM t", ref table));
            Assert.StartsWith("Error preparing query: \"SELEC i FROM t\"!\n", db.GetErrorMsg());
            Assert.Contains("syntax error", db.GetErrorMsg());
        }

        [Fact]
        public void ExecuteQuery_KeepsRealsWhole_AndNullsInNumberColumns_AndRefusesText()
        {
            db.ExecuteNonQuery("CREATE TABLE t(id INTEGER, p INTEGER, r REAL, s TEXT); INSERT INTO t VALUES(1, 10, 3.14159265358, 'a'), (2, NULL, NULL, NULL);");

            DataTable table = Query("SELECT id, p, r, s FROM t ORDER BY id");

            Assert.Equal(new object[] { 1, 10, 3.14159265358, "a" }, table.Rows[0].ItemArray);
            // Row 1 fixed the column types, so NULL gives DBNull in the int and double columns but
            // "" in the string column.
            Assert.Equal(new object[] { 2, DBNull.Value, DBNull.Value, "" }, table.Rows[1].ItemArray);

            // A typed column of the caller's, with NULL in the first row.
            DataTable given = new DataTable();
            given.Columns.Add("p", typeof(int));

            // DESC puts row 2, whose p is NULL, first, so the caller's int column meets NULL
            // before any number.
            Assert.True(db.ExecuteQuery("SELECT p FROM t ORDER BY id DESC", ref given), db.GetErrorMsg());
            Assert.Equal(new object[] { DBNull.Value, 10 }, given.Rows.Cast<DataRow>().Select(r => r[0]));

            // Text below a first row's integer: false, and the statement is finalized, so t can go.
            DataTable mixed = new DataTable();
            // The first row's 10 makes the column int, so the text 'x' that follows fails while
            // rows are read.
            Assert.False(db.ExecuteQuery("SELECT p FROM t UNION ALL SELECT 'x'", ref mixed));
            Assert.StartsWith("Error executing query: \"SELECT p FROM t UNION ALL SELECT 'x'\"!\n", db.GetErrorMsg());
            Assert.True(db.ExecuteNonQuery("DROP TABLE t"), db.GetErrorMsg());
        }

        [Fact]
        public void GetTables_ListsMainAndTempNamesSorted_WithoutInternalNames()
        {
            // AUTOINCREMENT makes SQLite create its internal sqlite_sequence table, which the list
            // must leave out.
            db.ExecuteNonQuery("CREATE TABLE zeta(id INTEGER PRIMARY KEY AUTOINCREMENT, v TEXT); INSERT INTO zeta(v) VALUES('a'); CREATE VIEW alpha AS SELECT v FROM zeta; CREATE TEMP TABLE mid(x);");

            // The view, the temp table and the main table come back in one list sorted by name.
            Assert.Equal(new object[] { "alpha", "mid", "zeta" }, db.GetTables().ToArray());
        }

        [Fact]
        public void Transactions_CommitKeeps_RollbackUndoes()
        {
            db.ExecuteNonQuery("CREATE TABLE t(id INTEGER)");

            db.BeginTransaction();
            db.ExecuteNonQuery("INSERT INTO t VALUES(1)");
            db.CommitTransaction();

            db.BeginTransaction();
            db.ExecuteNonQuery("INSERT INTO t VALUES(2)");
            db.RollbackTransaction();

            // Both transactions ran without setting an error.
            Assert.Equal("", db.GetErrorMsg());

            // A second connection sees only what was committed.
            cSQLiteDrvDatabase other = new cSQLiteDrvDatabase(sBaseName, 0);
            DataTable table = new DataTable();
            // The second connection opens the same file, so it sees only committed data.
            other.ExecuteQuery("SELECT id FROM t", ref table);
            other.CloseDatabase();

            Assert.Equal(new object[] { 1 }, table.Rows.Cast<DataRow>().Select(r => r[0]));

            // With no open transaction the commit fails, and only the error message checks this.
            db.CommitTransaction();
            Assert.EndsWith("cannot commit - no transaction is active", db.GetErrorMsg());
        }

        [Fact]
        public void PointerHelpers_ReadUtf8_AndAZeroPointer()
        {
            // "é" takes two bytes in UTF-8, so the length of 2 counts bytes and leaves out the
            // terminating zero.
            IntPtr ptr = Marshal.StringToCoTaskMemUTF8("é");

            try
            {
                Assert.Equal(2, db.sysGetPointerLenght(ptr));
                Assert.Equal("é", db.sysPointerToString(ptr));
            }
            finally
            {
                // The native buffer is freed in finally even if an assertion throws.
                Marshal.FreeCoTaskMem(ptr);
            }

            // A zero pointer gives length 0 and a null string instead of being read.
            Assert.Equal(0, db.sysGetPointerLenght(IntPtr.Zero));
            Assert.Null(db.sysPointerToString(IntPtr.Zero));
        }
    }
}
