namespace RENVABEX.Premium.SQLite
{
    using global::System;
    using global::System.Collections;

    public class SQLiteDataTable
    {
        int rows, columns;
        string[] column_origin_names;
        ArrayList[] column_data;

        /// <summary>
        /// Gets the number of rows in the table
        /// </summary>
        /// <value>
        /// Returns Int.
        /// </value>
        public int Rows
        {
            get { return this.rows; }
        }

        /// <summary>
        /// Gets the number of columns in the table
        /// </summary>
        /// <value>
        /// Returns Int.
        /// </value>
        public int Columns
        {
            get { return this.columns; }
        }

        /// <summary>
        /// Gets array of origin names for the table columns. Use this function to retrieve
        /// names of the table columns from joint queries
        /// </summary>
        /// <value>
        /// Returns an array of String objects
        /// </value>
        public string[] ColumnOriginNames
        {
            get
            {
                string[] ret = new string[this.columns];
                Array.Copy(this.column_origin_names, ret, this.columns);
                return ret;
            }
        }


        /// <summary>
        /// Gets column data as array of arrays where array[ column index ][ row index ]
        /// </summary>
        /// <value>
        /// Returns an array of arrays of ArrayList objects
        /// </value>
        public ArrayList[] ColumnData
        {
            get
            {
                ArrayList[] ret = new ArrayList[this.columns];
                for (int i = 0; i < this.columns; i++)
                    ret[i] = (ArrayList)(this.column_data[i].Clone());
                return ret;
            }
        }

        /// <summary>
        /// SQLiteDataTable's constructor
        /// </summary>
        /// <remarks>
        /// This class is used for in-memory representation of results returned from SQLite database
        /// when executing select * from table
        /// </remarks>
        /// <param name="columns_count">number of columns in the table</param>
        /// <param name="ColumnNames">array of strings for original column names</param>
        public SQLiteDataTable(int columns_count, string[] ColumnNames)
        {
            if (ColumnNames == null)
                throw new Exception("null value");
            if (ColumnNames.Length != columns_count)
                throw new Exception("The number of String in ColumnNames array does not match columns count");

            this.column_origin_names = new string[columns_count];
            Array.Copy(ColumnNames, this.column_origin_names, columns_count);

            this.column_data = new ArrayList[columns_count];
            for (int c = 0; c < columns_count; c++)
                this.column_data[c] = new ArrayList();
            this.rows = 0;
            this.columns = columns_count;
        }
        /// <summary>
        /// Sets a value for a specified column and row index
        /// </summary>
        /// <remarks>
        /// Values for row must be set in successive indexes from 0 to the number of rows - 1
        /// </remarks>
        /// <param name="column">index of the column</param>
        /// <param name="row">index of the row</param>
        /// <param name="value">value to store</param>
        public bool SetRecord(int column, int row, Object value)
        {
            if (column >= this.columns || row >= this.rows) return false;
            this.column_data[column][row] = value;
            return true;
        }
        /// <summary>
        /// Reads a value at specified column and row index
        /// </summary>
        /// <param name="column">index of the column</param>
        /// <param name="row">index of the row</param>
        public Object ReadRecord(int column, int row)
        {
            if (column >= this.columns || row >= this.rows) return null;
            return this.column_data[column][row];
        }
        /// <summary>
        /// Adds a new row
        /// </summary>
        /// <remarks>
        /// The row has a default value initialized to null.
        /// </remarks>
        public void AddRow()
        {
            for (int i = 0; i < this.column_data.Length; i++)
                this.column_data[i].Add(null);
            this.rows++;
        }
    }
}
