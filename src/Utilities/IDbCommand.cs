/*
 * Command run against a SQLiteConnection that reports success or failure as a bool.
 */
using SQLite.Net;

namespace Applied.DataStorage
{
	public interface IDbCommand
	{
        bool TryExecute(SQLiteConnection db);
    }
}
