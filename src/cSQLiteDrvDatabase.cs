using System;
using System.Data;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace SQLiteDrvUtils
{
    public class cSQLiteDrvDatabase
    {
        #region Defines

        /// <summary>
        /// The values match SQLite's fundamental storage classes as returned by
        /// sqlite3_column_type: 1 integer, 2 float, 3 text, 4 blob, 5 null.
        /// </summary>
        public enum SQLiteDataTypes
        {
            INT = 1,
            FLOAT = 2,
            TEXT = 3,
            BLOB = 4,
            NULL = 5,
        }

        /// <summary>
        /// SQLite's own result codes: 0 success, 100 a row is ready, 101 the statement has
        /// finished.
        /// </summary>
        private const int SQL_OK = 0;
        private const int SQL_ROW = 100;
        private const int SQL_DONE = 101;
        public const int SQLITE_OPEN_READONLY = 0x00000001;   /* Ok for sqlite3_open_v2() */
        public const int SQLITE_OPEN_READWRITE = 0x00000002;   /* Ok for sqlite3_open_v2() */
        public const int SQLITE_OPEN_CREATE = 0x00000004;   /* Ok for sqlite3_open_v2() */
        public const int SQLITE_ERROR = 1;   /* SQL error or missing database */
        public const int SQLITE_INTERNAL = 2;   /* Internal logic error in SQLite */
        public const int SQLITE_PERM = 3;   /* Access permission denied */
        public const int SQLITE_ABORT = 4;   /* Callback routine requested an abort */
        public const int SQLITE_BUSY = 5;   /* The database file is locked */
        public const int SQLITE_LOCKED = 6;   /* A table in the database is locked */
        public const int SQLITE_NOMEM = 7;   /* A malloc() failed */
        public const int SQLITE_READONLY = 8;   /* Attempt to write a readonly database */
        public const int SQLITE_INTERRUPT = 9;   /* Operation terminated by sqlite3_interrupt()*/
        public const int SQLITE_IOERR = 10;   /* Some kind of disk I/O error occurred */
        public const int SQLITE_CORRUPT = 11;   /* The database disk image is malformed */
        public const int SQLITE_NOTFOUND = 12;   /* Unknown opcode in sqlite3_file_control() */
        public const int SQLITE_FULL = 13;   /* Insertion failed because database is full */
        public const int SQLITE_CANTOPEN = 14;   /* Unable to open the database file */
        public const int SQLITE_PROTOCOL = 15;   /* Database lock protocol error */
        public const int SQLITE_EMPTY = 16;   /* Database is empty */
        public const int SQLITE_SCHEMA = 17;   /* The database schema changed */
        public const int SQLITE_TOOBIG = 18;   /* String or BLOB exceeds size limit */
        public const int SQLITE_CONSTRAINT = 19;   /* Abort due to constraint violation */
        public const int SQLITE_MISMATCH = 20;   /* Data type mismatch */
        public const int SQLITE_MISUSE = 21;   /* Library used incorrectly */
        public const int SQLITE_NOLFS = 22;   /* Uses OS features not supported on host */
        public const int SQLITE_AUTH = 23;   /* Authorization denied */
        public const int SQLITE_FORMAT = 24;   /* Auxiliary database format error */
        public const int SQLITE_RANGE = 25;   /* 2nd parameter to sqlite3_bind out of range */
        public const int SQLITE_NOTADB = 26;   /* File opened that is not a database file */

        #endregion

        #region User Data
        public Boolean bConnected;
        #endregion

        #region Private Data
        private IntPtr database;    //указатель на базу данных
        #endregion

        #region Imported Functions

        [DllImport("kernel32")]
        private static extern IntPtr HeapAlloc(IntPtr heap, uint flags, uint bytes
        );
        [DllImport("kernel32")]
        private static extern IntPtr GetProcessHeap();
        [DllImport("kernel32")]
        private static extern int lstrlen(IntPtr str); //подсчет длины строки в байтах
        [DllImport("kernel32")]
        private static extern bool HeapFree(IntPtr heap, uint flags, IntPtr mem);

        //SQLite functions
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(IntPtr fileName, out IntPtr database, int Flags, IntPtr VFS);                                                               /* Открывает файл БД */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_open", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open(IntPtr fileName, out IntPtr database);                                                                                       /* Открывает файл БД */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr database);                                                                                                           /* Закрывает файл БД */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_exec", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_exec(IntPtr database, IntPtr query, IntPtr callback, IntPtr arguments, out IntPtr error);                                             /* Выполняет SQL запрос */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_errmsg", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_errmsg(IntPtr database);                                                                                                       /* Возвращает строку с описанием последней ошибки в БД */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_prepare_v2", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(IntPtr database, IntPtr query, int length, out IntPtr statement, out IntPtr tail);                                            /* Создает prepared statement */
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr statement);                                                                                                           /* Считывает следующую строку из результатов выполнения prepared statement */

        //функции для чтения результатов запроса
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_count", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_count(IntPtr statement);
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_name", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_name(IntPtr statement, int columnNumber);
        [DllImport("sqlite3", EntryPoint = "sqlite3_column_type", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 sqlite3_column_type(IntPtr statement, int columnNumber);
        [DllImport("sqlite3", EntryPoint = "sqlite3_column_int", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_int(IntPtr statement, int columnNumber);
        [DllImport("sqlite3", EntryPoint = "sqlite3_column_double", CallingConvention = CallingConvention.Cdecl)]
        private static extern double sqlite3_column_double(IntPtr statement, int columnNumber);
        [DllImport("sqlite3", EntryPoint = "sqlite3_column_text", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_text(IntPtr statement, int columnNumber);
        [DllImport("sqlite3", EntryPoint = "sqlite3_column_blob", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_blob(IntPtr statement, int columnNumber);
        [DllImport("sqlite3", EntryPoint = "sqlite3_column_table_name", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_table_name(IntPtr statement, int columnNumber);

        [DllImport("sqlite3", EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 sqlite3_finalize(IntPtr handle);                                                                                                        /* Уничтожает prepared statement */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_busy_timeout", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_busy_timeout(IntPtr _dbPointer, int _TimeOut);                                                                                    /* Устанавливает таймаут ожидания для заблокированной БД */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_errcode", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_errcode(IntPtr _dbPointer);                                                                                                       /* Возвращает код ошибки при выполнении последнего запроса */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_free", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_free(IntPtr _msgPointer);                                                                                                         /* Уничтожает строку с описанием ошибки */

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_enable_shared_cache", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_enable_shared_cache(int enable);                                                                                                  /* включает поддержку кеширования */

        [DllImport("sqlite3.dll", EntryPoint = "RegisterUserFunctions", CallingConvention = CallingConvention.Cdecl)]
        private static extern int RegisterUserFunctions(IntPtr database);                                                                                                   /* Регистрация пользовательских функций из dll */
        #endregion

        #region Private  Functions

        private string sErrorMsg = "";  //сообщение об ошибке

        #endregion

        #region Public Functions

        public cSQLiteDrvDatabase()
        {
            database = IntPtr.Zero;
        }

        public cSQLiteDrvDatabase(string baseName, int iMode)
        {
            OpenDatabase(baseName, iMode);
        }

        /// <summary>
        /// Opens the database through sqlite3_open and then registers the extra SQL functions. Both
        /// steps must succeed for bConnected to become true. On failure the handle is zeroed and
        /// the reason goes to sErrorMsg.
        /// </summary>
        public Boolean OpenDatabase(string baseName, int iMode)
        {
            sErrorMsg = "";

            IntPtr pBaseName = sysStringToPointer(baseName);

            int result = sqlite3_open(pBaseName, out database);

            HeapFree(GetProcessHeap(), 0, pBaseName);

            if (result != SQL_OK)
            {
                /* ошибка открытия */

                database = IntPtr.Zero;

                sErrorMsg = "Error with opening database " + baseName + "!";

                bConnected = false;

                return false;

            }//

            result = RegisterUserFunctions(database);

            // RegisterUserFunctions reports success as 1, unlike the SQLite calls, which report
            // success as SQL_OK (0).
            if (result != 1)
            {
                /* ошибка открытия */

                sqlite3_close(database);

                database = IntPtr.Zero;

                sErrorMsg = "Error registring functions " + baseName + "!";

                bConnected = false;

                return false;

            }//

            bConnected = true;

            return true;
        }

        /// <summary>
        /// Does nothing when no handle is held, so repeated calls are harmless. Afterwards the
        /// handle is zero and bConnected is false.
        /// </summary>
        public void CloseDatabase()
        {
            if (database != IntPtr.Zero)
            {
                sqlite3_close(database);//закрытие

                sqlite3_free(IntPtr.Zero);//освобождение памяти занимаемой сообщением об ошибке

                database = IntPtr.Zero;

                bConnected = false;
            }


        }

        /// <summary>
        /// Lists tables and views from the main schema and from temp tables, sorted by name.
        /// Internal names starting with "sqlite_" are filtered out of the main schema only. If the
        /// query fails, an empty list is returned.
        /// </summary>
        public ArrayList GetTables()
        {
            // UNION ALL keeps duplicates, so a temp table with the same name as a main table is
            // listed twice.
            string query = @"SELECT name FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%'UNION ALL SELECT name FROM sqlite_temp_master WHERE type IN ('table','view') ORDER BY 1";

            DataTable tables = new DataTable();

            ExecuteQuery(query, ref tables);//выполнение запроса

            //копирование имен таблиц из DataТable в ArrayList
            ArrayList tablenames = new ArrayList();

            foreach (DataRow row in tables.Rows)
            {
                tablenames.Add(row.ItemArray[0].ToString());
            }

            return tablenames;
        }

        /// <summary>
        /// Runs one or more statements through sqlite3_exec without a row callback. On failure the
        /// message comes from sqlite3_errmsg and includes the query text, and the method returns
        /// false.
        /// </summary>
        public bool ExecuteNonQuery(string query)
        {
            sErrorMsg = "";

            //Выполняет SQL (INSERT, UPDATE, DELETE, CREATE TABLE ...) запрос

            IntPtr pErrorMsg;//указатель на строку с описанием ошибки

            int iErrorCode;

            IntPtr pQuery = sysStringToPointer(query);

            iErrorCode = sqlite3_exec(database, pQuery, IntPtr.Zero, IntPtr.Zero, out pErrorMsg);

            HeapFree(GetProcessHeap(), 0, pQuery);

            if (iErrorCode != SQL_OK)
            {
                sErrorMsg = "Error executing query: \"" + query + "\"!\n" + sysPointerToString(sqlite3_errmsg(database));

                sqlite3_free(pErrorMsg);//освобождение памяти занимаемой сообщением об ошибке

                pErrorMsg = IntPtr.Zero;

                return false;
            }

            return true;
        }

        public bool ExecuteQuery(string query, ref DataTable dtDestination)
        {
            //Выполняет SQL (SELECT) запрос

            IntPtr statement, tail;

            // The length passed is the UTF-8 byte count without the terminator, matching what
            // sqlite3_prepare_v2 expects. Success is judged by sqlite3_errcode below, not by this
            // call's return value. The statement keeps its own copy of the text, so the native copy
            // is freed at once.
            IntPtr pQuery = sysStringToPointer(query);

            sqlite3_prepare_v2(database, pQuery, sysGetPointerLenght(pQuery), out statement, out tail);

            HeapFree(GetProcessHeap(), 0, pQuery);

            int errorCode = sqlite3_errcode(database);

            if (errorCode != SQL_OK)
            {
                sErrorMsg = "Error preparing query: \"" + query + "\"!\n" + sysPointerToString(sqlite3_errmsg(database));

                return false;
            }

            // A null destination is replaced with a new table. If it has no columns, ReadFirstRow
            // also swaps in a fresh table named "resultTable" through the ref parameter, so the
            // caller's reference changes. A table that already has columns keeps them, and rows
            // are appended in column order.
            if (dtDestination == null) dtDestination = new DataTable();

            dtDestination.BeginLoadData();

            try
            {
                //считывание первой строки
                int result = ReadFirstRow(statement, ref dtDestination); 

                // ReadFirstRow has already stepped past the first row, so the loop runs only while a
                // further row is waiting. A query with no rows leaves the table empty and, when
                // columns were not given, with no columns either. A step that fails ends the loop,
                // and the method returns false with SQLite's reason; the rows read before it stay.
                while (result == SQL_ROW)
                {
                    result = ReadNextRow(statement, ref dtDestination);
                }

                // An empty query prepares no statement, which is not an error.
                if (result != SQL_DONE && statement != IntPtr.Zero)
                {
                    sErrorMsg = "Error executing query: \"" + query + "\"!\n" + sysPointerToString(sqlite3_errmsg(database));

                    return false;
                }
            }
            catch (ArgumentException e)
            {
                // A value that does not fit its column, such as text below a first row's integer.
                sErrorMsg = "Error executing query: \"" + query + "\"!\n" + e.Message;

                return false;
            }
            finally
            {
                // The statement is finalized only after every row is read, because the column
                // pointers stay valid only while the statement lives.
                sqlite3_finalize(statement);

                dtDestination.EndLoadData();
            }

            return true;
        }

        /// <summary>
        /// Column types are taken from the storage class of the values in the first row only. Later
        /// rows whose values have a different class still go into those same columns, and one that
        /// does not fit makes ExecuteQuery fail.
        /// </summary>
        private int ReadFirstRow(IntPtr statement, ref DataTable table)
        {
            Boolean bCreateColumns = false;

            // Columns are created only for an empty table. A preset table keeps its own schema,
            // and the values read here must fit its columns.
            if (table.Columns.Count == 0)
            {
                table = new DataTable("resultTable");

                bCreateColumns = true;
            }

            //считывание первой строки

            int result = sqlite3_step(statement);

            if (result == SQL_ROW)
            {
                //с не нулевым ответом (там есть поля)

                int columnCount = sqlite3_column_count(statement);

                string columnName = "";

                int columnType = 0;

                // Uses the same loop for every column, so one row array holds exactly columnCount
                // values in result order.
                object[] rowRead = new object[columnCount];

                //определение структуры таблицы и считывание данных
                for (int i = 0; i < columnCount; i++)
                {
                    columnName = sysPointerToString(sqlite3_column_name(statement, i));

                    columnType = sqlite3_column_type(statement, i);

                    switch (columnType)
                    {
                        case (int)SQLiteDataTypes.INT:
                            //тип INTEGER
                            if (bCreateColumns)
                            {
                                table.Columns.Add(columnName, System.Type.GetType("System.Int32"));
                            }
                            // sqlite3_column_int returns a 32-bit value, so wider stored integers
                            // do not keep their full value here.
                            rowRead[i] = sqlite3_column_int(statement, i);
                            break;
                        case (int)SQLiteDataTypes.FLOAT:
                            //тип REAL (FLOAT)

                            if (bCreateColumns)
                            {
                                table.Columns.Add(columnName, System.Type.GetType("System.Double"));
                            }

                            rowRead[i] = sqlite3_column_double(statement, i);
                            break;
                        case (int)SQLiteDataTypes.TEXT:
                            //тип TEXT

                            if (bCreateColumns)
                            {
                                table.Columns.Add(columnName, System.Type.GetType("System.String"));
                            }

                            rowRead[i] = sysPointerToString(sqlite3_column_text(statement, i));

                            break;
                        case (int)SQLiteDataTypes.BLOB:
                            //тип BLOB

                            if (bCreateColumns)
                            {
                                table.Columns.Add(columnName, System.Type.GetType("System.String"));
                            }

                            // The blob is read as if it were zero-terminated UTF-8 text, so bytes
                            // after the first zero byte are not read.
                            rowRead[i] = sysPointerToString(sqlite3_column_blob(statement, i));

                            break;
                        // Covers SQLiteDataTypes.NULL (5). A SQL NULL becomes an empty string in a
                        // String column, and DBNull in a column of any other type.
                        default:
                            //другие

                            if (bCreateColumns)
                            {
                                table.Columns.Add(columnName, System.Type.GetType("System.String"));
                            }

                            rowRead[i] = table.Columns[i].DataType == typeof(string) ? "" : DBNull.Value;
                            break;
                    }
                }

                table.Rows.Add(rowRead);

            }

            // A statement that has finished, or failed, is not stepped again: that would run it once
            // more.
            //переход к следующей строке
            return result == SQL_ROW ? sqlite3_step(statement) : result;
        }

        /// <summary>
        /// Reads the current row, which is already stepped to, using the schema fixed by the first
        /// row, then steps once more and returns that step's code (SQL_ROW or SQL_DONE or an
        /// error).
        /// </summary>
        private  int ReadNextRow(IntPtr statement, ref DataTable table)
        {
            //считывание одной строки

            int columnCount = sqlite3_column_count(statement); //  number of columns

            int columnType = 0;

            object[] rowRead = new object[columnCount];

            for (int i = 0; i < columnCount; i++)
            {
                columnType = sqlite3_column_type(statement, i);

                switch (columnType)
                {
                    case (int)SQLiteDataTypes.INT:
                        //тип INTEGER
                        rowRead[i] = sqlite3_column_int(statement, i);
                        break;
                    case (int)SQLiteDataTypes.FLOAT:
                        //тип REAL (FLOAT)

                        rowRead[i] = sqlite3_column_double(statement, i);
                        break;
                    case (int)SQLiteDataTypes.TEXT:
                        //тип TEXT

                        rowRead[i] = sysPointerToString(sqlite3_column_text(statement, i));

                        break;
                    case (int)SQLiteDataTypes.BLOB:
                        //тип BLOB

                        rowRead[i] = sysPointerToString(sqlite3_column_blob(statement, i));
                        break;
                    default:
                        //другие

                        rowRead[i] = table.Columns[i].DataType == typeof(string) ? "" : DBNull.Value;
                        break;
                }
            }

            table.Rows.Add(rowRead);

            return sqlite3_step(statement);
        }


        /// <summary>
        /// The transaction helpers drop the result of ExecuteNonQuery, so callers check GetErrorMsg
        /// to see whether they failed.
        /// </summary>
        public void BeginTransaction()
        {
            ExecuteNonQuery("Begin Transaction");
        }

        public void CommitTransaction()
        {
            ExecuteNonQuery("Commit Transaction");
        }

        public void RollbackTransaction()
        {
            ExecuteNonQuery("Rollback Transaction");
        }

        /// <summary>
        /// Returns an empty string after a successful open or non-query. ExecuteQuery does not
        /// clear it first, so a message may be left over from an earlier call.
        /// </summary>
        public string GetErrorMsg()
        {
            return sErrorMsg;
        }

        /// <summary>
        /// Maps a SQLite result code to the text of the constants above. Codes outside 1..26,
        /// including SQL_OK, give an empty message.
        /// </summary>
        private void SetSQLErrorMessage(int iErrorCode)
        {
            switch (iErrorCode)
            {
                case SQLITE_ERROR:
                    sErrorMsg = "SQL error or missing database";
                    break;
                case SQLITE_INTERNAL:
                    sErrorMsg = "Internal logic error in SQLite";
                    break;
                case SQLITE_PERM:
                    sErrorMsg = "Access permission denied";
                    break;
                case SQLITE_ABORT:
                    sErrorMsg = "Callback routine requested an abort";
                    break;
                case SQLITE_BUSY:
                    sErrorMsg = "The database file is locked";
                    break;
                case SQLITE_LOCKED:
                    sErrorMsg = "A table in the database is locked";
                    break;
                case SQLITE_NOMEM:
                    sErrorMsg = "A malloc() failed";
                    break;
                case SQLITE_READONLY:
                    sErrorMsg = "Attempt to write a readonly database";
                    break;
                case SQLITE_INTERRUPT:
                    sErrorMsg = "Operation terminated by sqlite3_interrupt()";
                    break;
                case SQLITE_IOERR:
                    sErrorMsg = "Some kind of disk I/O error occurred";
                    break;
                case SQLITE_CORRUPT:
                    sErrorMsg = "The database disk image is malformed";
                    break;
                case SQLITE_NOTFOUND:
                    sErrorMsg = "Unknown opcode in sqlite3_file_control()";
                    break;
                case SQLITE_FULL:
                    sErrorMsg = "Insertion failed because database is full";
                    break;
                case SQLITE_CANTOPEN:
                    sErrorMsg = "Unable to open the database file";
                    break;
                case SQLITE_PROTOCOL:
                    sErrorMsg = "Database lock protocol error";
                    break;
                case SQLITE_EMPTY:
                    sErrorMsg = "Database is empty";
                    break;
                case SQLITE_SCHEMA:
                    sErrorMsg = "The database schema changed";
                    break;
                case SQLITE_TOOBIG:
                    sErrorMsg = "String or BLOB exceeds size limit";
                    break;
                case SQLITE_CONSTRAINT:
                    sErrorMsg = "Abort due to constraint violation";
                    break;
                case SQLITE_MISMATCH:
                    sErrorMsg = "Data type mismatch";
                    break;
                case SQLITE_MISUSE:
                    sErrorMsg = "Library used incorrectly";
                    break;
                case SQLITE_NOLFS:
                    sErrorMsg = "Uses OS features not supported on host";
                    break;
                case SQLITE_AUTH:
                    sErrorMsg = "Authorization denied";
                    break;
                case SQLITE_FORMAT:
                    sErrorMsg = "Auxiliary database format error";
                    break;
                case SQLITE_RANGE:
                    sErrorMsg = "2nd parameter to sqlite3_bind out of range";
                    break;
                case SQLITE_NOTADB:
                    sErrorMsg = "File opened that is not a database file";
                    break;
                default:
                    sErrorMsg = "";
                    break;
            }
        }

        #endregion

        #region Private  Functions

        /// <summary>
        /// Copies the string into native memory as UTF-8 with a terminating zero byte, as the
        /// SQLite calls here expect. A null string gives IntPtr.Zero and allocates nothing. For
        /// "abc" that is 3 bytes plus the terminator, so 4 bytes are reserved. The caller frees it
        /// with HeapFree once the native call is done.
        /// </summary>
        private IntPtr sysStringToPointer(string sSourceStr)
        {
            //копирование строки в указатель (строка область памяти оканчивающаяся нулем)

            if (sSourceStr == null)
            {
                return IntPtr.Zero;
            }

            Encoding enc = Encoding.UTF8;

            byte[] bytStr = enc.GetBytes(sSourceStr);   //перевод в массив байт

            int iRsvdBytes = bytStr.Length + 1;

            IntPtr pReturnValue = HeapAlloc(GetProcessHeap(), 0, (uint)iRsvdBytes); //резервирование памяти

            Marshal.Copy(bytStr, 0, pReturnValue, bytStr.Length);   //копирование самой строки

            // The zero byte goes after the last copied byte (offset bytStr.Length). Without it the
            // native side and lstrlen would read past the string.
            Marshal.WriteByte(pReturnValue, bytStr.Length, 0);  //текстовая строка заканчивается нулем

            return pReturnValue;
        }

        /// <summary>
        /// Returns the length in bytes, not characters, up to the first zero byte, and 0 for a zero
        /// pointer. A UTF-8 string of one two-byte character such as "é" gives 2.
        /// </summary>
        public int sysGetPointerLenght(IntPtr ptr)
        {
            //Расчитывает длину строки (в байтах) на которую указывает указатель, завершающуюся нулем
            if (ptr == IntPtr.Zero) return 0;

            return lstrlen(ptr);
        }

        /// <summary>
        /// Reads a zero-terminated UTF-8 string from native memory. A zero pointer gives null, not
        /// an empty string, so callers that concatenate or call ToString on the result get
        /// different outcomes for the two cases.
        /// </summary>
        public string sysPointerToString(IntPtr ptrSource)
        {

            //Копирование строки на которую указывает указатель (с учетом нуля на конце), в строку
            if (ptrSource == IntPtr.Zero) return null;

            Encoding enc = Encoding.UTF8;   //кодировка utf8

            int iStrLen = sysGetPointerLenght(ptrSource);   //длина строки

            byte[] bytStr = new byte[iStrLen];

            //копирование из указателя
            Marshal.Copy(ptrSource, bytStr, 0, iStrLen);

            string sReturn = enc.GetString(bytStr, 0, iStrLen); //перевод в строку

            return sReturn;
        }




        #endregion

    }//end class db
}//end namespace
