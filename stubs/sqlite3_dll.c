/* Stand-in for the program's own sqlite3.dll on Linux: Debian's real SQLite plus the one export of
   the program's own, RegisterUserFunctions. It is linked to libsqlite3 with -Wl,--no-as-needed, so
   every sqlite3_* that cSQLiteDrvDatabase imports from "sqlite3.dll" resolves to the real SQLite
   through it. .NET finds it as libsqlite3.dll.so beside SQLiteDrvUtils.dll; src/SQLiteDrvUtils.csproj
   builds it with gcc. */
#include <sqlite3.h>

/* No line of the library names an SQL function of the program's own, so none is registered:
   1 (success, as OpenDatabase checks) for an open connection, 0 for a null one. */
int RegisterUserFunctions(sqlite3 *db)
{
    return db != 0 ? 1 : 0;
}
