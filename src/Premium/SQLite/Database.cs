/*
 * Wraps a native SQLite connection reached through runtime internal calls, tracking open state
 * with a flag. Open resolves the path and opens the connection, and Close releases it.
 * ExecuteNonQuery and ExecuteQuery each prepare a statement, step it and finalize it through the
 * private helpers. ExecuteQuery copies column names and typed cell values into an SQLiteDataTable
 * row by row, and native failures surface as SQLiteException.
 */
namespace RENVABEX.Premium.SQLite
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.IO;

    public class Database
    {
        /// <summary>
        /// Codes compared against native return values, matching the SQLite C API's result codes
        /// (OK 0, ROW 100, DONE 101) and fundamental column types 1 to 5.
        /// </summary>
        private const int SQLITE_OK = 0;
        private const int SQLITE_ROW = 100;
        private const int SQLITE_DONE = 101;
        private const int SQLITE_INTEGER = 1;
        private const int SQLITE_FLOAT = 2;
        private const int SQLITE_TEXT = 3;
        private const int SQLITE_BLOB = 4;
        private const int SQLITE_NULL = 5;
        int _databaseHandle;
        /// <summary>
        /// Set only after the native open returns OK and cleared by Close; ExecuteNonQuery refuses
        /// to run and Close skips the native call while it is false.
        /// </summary>
        bool _open;

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_open_Csharpe(string filename);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_close_Csharpe();
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_prepare_v2_Csharpe(string zSql, int nByte, out int ppStmpt, out int pzTail);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern string sqlite3_errmsg_Csharpe();
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_step_Csharpe(int stmHandle);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_finalize_Csharpe(int stmHandle);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_column_count_Csharpe(int stmHandle);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern string sqlite3_column_origin_name_Csharpe(int stmHandle, int iCol);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_column_type_Csharpe(int stmHandle, int iCol);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int sqlite3_column_int_Csharpe(int stmHandle, int iCol);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern string sqlite3_column_text_Csharpe(int stmHandle, int iCol);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern double sqlite3_column_double_Csharpe(int stmHandle, int iCol);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern public static string GetLastError();

        public Database()
        {
            this._databaseHandle = 0;
            this._open = false;
        }
        public void Open(string filename)
        {
            string full_name = null;
            // ":memory:" is passed through unchanged so it is not resolved as a file; any other
            // name is made absolute, so "data.db" run from "/app" becomes "/app/data.db".
            if (filename != ":memory:")
                full_name = Path.GetFullPath(filename);
            else
                full_name = filename;
            if (full_name == null) throw new SQLiteException("Invalid file name or path: " + filename);
            if ( sqlite3_open_Csharpe(full_name) != SQLITE_OK )
            {
                throw new SQLiteException("Could not open database file: " + filename);
            }
            this._open = true;
        }
        public void Close()
        {
            if (this._open)
                this.sqlite3_close_Csharpe();
            // Cleared even when already closed, so a second Close issues no further native call.
            this._open = false;
        }
        private int PrepareSQLStatment( string query)
        {
            int ppStmHandle, pzTail;
            // The whole string length is passed as the byte count, and the tail output is never
            // read; on failure the native error message becomes the exception text.
            if (this.sqlite3_prepare_v2_Csharpe(query, query.Length, out ppStmHandle, out pzTail) != SQLITE_OK)
            {
                throw new SQLiteException(this.sqlite3_errmsg_Csharpe());
            }
            return ppStmHandle;
        }
        private void FinalizeSQLStatment(int stmHandle)
        {
            if (this.sqlite3_finalize_Csharpe(stmHandle) != SQLITE_OK)
            {
                throw new SQLiteException("Could not finalize SQL statement.");
            }
        }
        public void ExecuteNonQuery(string query)
        {
            if (!this._open) throw new SQLiteException("SQLite database is not open.");
            int stmHandle = this.PrepareSQLStatment(query);
            // A statement that finishes in one step returns DONE; one that yields a row returns
            // ROW and counts as a failure here, so row-returning statements belong in
            // ExecuteQuery.
            if (this.sqlite3_step_Csharpe(stmHandle) != SQLITE_DONE)
            {
                // Finalized directly with its result ignored, so the handle is released before the
                // throw and a finalize error cannot replace this one.
                this.sqlite3_finalize_Csharpe(stmHandle);
                throw new SQLiteException("Could not execute SQL statement.");
            }
            this.FinalizeSQLStatment(stmHandle);
        }
		public SQLiteDataTable ExecuteQuery(string query)
		{
            SQLiteDataTable ret;
			
            int stmHandle = this.PrepareSQLStatment( query );
            // Column count and origin names are read once, before stepping, and fix the table's
            // shape for every row.
            int columns_count = this.sqlite3_column_count_Csharpe(stmHandle);
            string[] column_origin_names = new string[columns_count];
            for (int i = 0; i < columns_count; i++)
                column_origin_names[i] = this.sqlite3_column_origin_name_Csharpe(stmHandle, i);
            ret = new SQLiteDataTable(columns_count, column_origin_names);
            // Starts at 0 and rises after each fetched row, so it matches the row AddRow just
            // created: the third row fetched is written at index 2.
            int rows = 0;
            // Stepping stops on the first result other than ROW, whether DONE or an error code.
            while (this.sqlite3_step_Csharpe(stmHandle) == SQLITE_ROW)
            {
                ret.AddRow();
                Object data = null;
                for (int i = 0; i < columns_count; i++)
                {
                    // Each cell is dispatched on its own stored type, so one column may hold ints
                    // in some rows and text in others; blob and null cells fall to the default
                    // branch and get no SetRecord call.
                    switch( this.sqlite3_column_type_Csharpe(stmHandle, i))
                    {
                        case SQLITE_INTEGER:
                            {
                                data = this.sqlite3_column_int_Csharpe(stmHandle, i);
                                ret.SetRecord(i, rows, data);
                                break;
                            }
                        case SQLITE_TEXT:
                            {
                                data = this.sqlite3_column_text_Csharpe(stmHandle, i);
                                ret.SetRecord(i, rows, data);
                                break;
                            }
                        case SQLITE_FLOAT:
                            {
                                data = this.sqlite3_column_double_Csharpe(stmHandle, i);
                                ret.SetRecord(i, rows, data);
                                break;
                            }
                        default:
                            break;
                    }
                }
                rows++;
            }
            // A non-OK finalize throws here, and the built table is then not returned.
            this.FinalizeSQLStatment(stmHandle);

            return ret;
		}
    }
}
