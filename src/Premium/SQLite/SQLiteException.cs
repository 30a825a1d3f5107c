namespace RENVABEX.Premium.SQLite
{
    /// <summary>
    /// Exception class thrown from SQLite.
    /// </summary>
    public class SQLiteException : global::System.Exception
    {
        public SQLiteException(string message) : base(message)
        {
        }
    }
}
