// Firmware stand-in for the natives of RENVABEX.Premium.SQLite.Database (003): each hands on to real
// SQLite through SQLitePCLRaw, keeping one connection for each Database and int statement handles.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SQLitePCL;

namespace Firmware
{
    public static class RENVABEX_Premium_SQLite_Database
    {
        private const int SQLITE_OK = 0;
        private const int SQLITE_MISUSE = 21;

        private static readonly object sync = new object();
        private static readonly ConditionalWeakTable<RENVABEX.Premium.SQLite.Database, sqlite3> connections = new ConditionalWeakTable<RENVABEX.Premium.SQLite.Database, sqlite3>();
        private static readonly Dictionary<int, sqlite3_stmt> statements = new Dictionary<int, sqlite3_stmt>();
        private static int lastHandle;
        private static string lastError;

        static RENVABEX_Premium_SQLite_Database()
        {
            Batteries_V2.Init();
        }

        private static sqlite3 Connection(RENVABEX.Premium.SQLite.Database db)
        {
            sqlite3 connection;
            lock (sync)
            {
                return connections.TryGetValue(db, out connection) ? connection : null;
            }
        }

        private static sqlite3_stmt Statement(int stmHandle)
        {
            sqlite3_stmt statement;
            lock (sync)
            {
                return statements.TryGetValue(stmHandle, out statement) ? statement : null;
            }
        }

        /// <summary>Keeps SQLite's message for the result of the latest call, as GetLastError reads it.</summary>
        private static int Result(sqlite3 connection, int rc)
        {
            lastError = connection != null ? raw.sqlite3_errmsg(connection).utf8_to_string() : raw.sqlite3_errstr(rc).utf8_to_string();
            return rc;
        }

        internal static int sqlite3_open_Csharpe(RENVABEX.Premium.SQLite.Database db, string filename)
        {
            sqlite3_close_Csharpe(db);
            sqlite3 connection;
            int rc = raw.sqlite3_open_v2(filename, out connection, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null);
            Result(connection, rc);
            if (rc != SQLITE_OK)
            {
                if (connection != null) raw.sqlite3_close_v2(connection);
                return rc;
            }
            lock (sync)
            {
                connections.AddOrUpdate(db, connection);
            }
            return rc;
        }

        internal static int sqlite3_close_Csharpe(RENVABEX.Premium.SQLite.Database db)
        {
            sqlite3 connection = Connection(db);
            if (connection == null) return SQLITE_OK;
            lock (sync)
            {
                connections.Remove(db);
            }
            return raw.sqlite3_close_v2(connection);
        }

        internal static int sqlite3_prepare_v2_Csharpe(RENVABEX.Premium.SQLite.Database db, string zSql, int nByte, out int ppStmpt, out int pzTail)
        {
            ppStmpt = 0;
            pzTail = 0;
            sqlite3 connection = Connection(db);
            if (connection == null) return Result(null, SQLITE_MISUSE);

            sqlite3_stmt statement;
            string tail;
            // nByte is taken here as a count of characters, and a negative value makes Substring
            // throw. SQLite reads nByte as bytes, and a negative value means the SQL is read up to
            // its terminator. pzTail comes back as a character offset into sql, where SQLite gives
            // a pointer to the unused rest.
            string sql = zSql.Substring(0, nByte);
            int rc = Result(connection, raw.sqlite3_prepare_v2(connection, sql, out statement, out tail));
            if (rc != SQLITE_OK || statement == null) return rc;
            pzTail = sql.Length - (tail ?? "").Length;
            lock (sync)
            {
                ppStmpt = ++lastHandle;
                statements[ppStmpt] = statement;
            }
            return rc;
        }

        internal static string sqlite3_errmsg_Csharpe(RENVABEX.Premium.SQLite.Database db)
        {
            sqlite3 connection = Connection(db);
            return connection != null ? raw.sqlite3_errmsg(connection).utf8_to_string() : lastError;
        }

        /// <summary>A handle of no statement (SQL of only blanks or comments) answers as SQLite does for a NULL one.</summary>
        internal static int sqlite3_step_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle)
        {
            sqlite3_stmt statement = Statement(stmHandle);
            if (statement == null) return Result(null, SQLITE_MISUSE);
            return Result(Connection(db), raw.sqlite3_step(statement));
        }

        internal static int sqlite3_finalize_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle)
        {
            sqlite3_stmt statement;
            lock (sync)
            {
                if (!statements.Remove(stmHandle, out statement)) return SQLITE_OK;
            }
            return raw.sqlite3_finalize(statement);
        }

        internal static int sqlite3_column_count_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle)
        {
            sqlite3_stmt statement = Statement(stmHandle);
            return statement != null ? raw.sqlite3_column_count(statement) : 0;
        }

        internal static string sqlite3_column_origin_name_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle, int iCol)
        {
            return raw.sqlite3_column_origin_name(Statement(stmHandle), iCol).utf8_to_string();
        }

        internal static int sqlite3_column_type_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle, int iCol)
        {
            return raw.sqlite3_column_type(Statement(stmHandle), iCol);
        }

        internal static int sqlite3_column_int_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle, int iCol)
        {
            return raw.sqlite3_column_int(Statement(stmHandle), iCol);
        }

        internal static string sqlite3_column_text_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle, int iCol)
        {
            return raw.sqlite3_column_text(Statement(stmHandle), iCol).utf8_to_string();
        }

        internal static double sqlite3_column_double_Csharpe(RENVABEX.Premium.SQLite.Database db, int stmHandle, int iCol)
        {
            return raw.sqlite3_column_double(Statement(stmHandle), iCol);
        }

        internal static string GetLastError()
        {
            return lastError;
        }
    }
}
