using System;
using System.Data;
using SQLiteDrvUtils;

namespace SQLiteDrvUtils.Example
{
    /// <summary>
    /// The library's example: opens the database file named on the command line, fills a table
    /// inside a transaction, reads it back, lists the tables, shows an error message and closes.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string baseName = args.Length > 0 ? args[0] : "demo.db";

            cSQLiteDrvDatabase database = new cSQLiteDrvDatabase();

            if (!database.OpenDatabase(baseName, 0))
            {
                Console.WriteLine(database.GetErrorMsg());

                return 1;
            }

            database.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS cities(id INTEGER PRIMARY KEY, name TEXT, population INTEGER)");

            // The same three rows each run, so a second run on the same file prints the same.
            database.BeginTransaction();
            database.ExecuteNonQuery("INSERT OR REPLACE INTO cities VALUES(1, 'Москва', 13010112)");
            database.ExecuteNonQuery("INSERT OR REPLACE INTO cities VALUES(2, 'Новосибирск', 1633595)");
            database.ExecuteNonQuery("INSERT OR REPLACE INTO cities VALUES(3, 'Казань', 1308660)");
            database.CommitTransaction();

            DataTable cities = new DataTable();

            database.ExecuteQuery("SELECT id, name, population FROM cities ORDER BY id", ref cities);

            foreach (DataRow row in cities.Rows)
            {
                Console.WriteLine(string.Join(" | ", row.ItemArray));
            }

            Console.WriteLine("Tables: " + string.Join(", ", database.GetTables().ToArray()));

            if (!database.ExecuteNonQuery("INSERT INTO missing_table VALUES(1)"))
            {
                Console.WriteLine(database.GetErrorMsg());
            }

            database.CloseDatabase();

            return 0;
        }
    }
}
