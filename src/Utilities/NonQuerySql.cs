/*
 * Splits a script into lines and runs each line as one statement inside a single transaction. If
 * any line throws, the message goes to debug output, the transaction is rolled back and false is
 * returned.
 */
using System;
using SQLite.Net;

namespace Applied.DataStorage
{
	public class NonQuerySql : IDbCommand
	{
		private string[] _sql;

		public string Sql
		{
			// Carriage returns are removed and blank lines are dropped, so each statement must sit
			// on one line of the script.
			set { _sql = value.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
		}

		public bool TryExecute(SQLiteConnection db)
		{
			if (db == null)
				throw new ArgumentNullException(nameof(db));
			if (_sql == null || _sql.Length == 0)
				throw new InvalidOperationException("SQL string was not set.");
			try
			{
				ExecuteCommand(db);
			}
			catch (Exception exc)
			{
                System.Diagnostics.Debug.WriteLine(exc.Message);
				CleanupTransaction(db);
				return false;
			}
			return true;
		}

		private void ExecuteCommand(SQLiteConnection db)
		{
			db.BeginTransaction();
			foreach (var cmd in _sql)
			{
				if (string.IsNullOrWhiteSpace(cmd) || cmd.TrimStart().StartsWith("--"))
					continue;
				db.CreateCommand(cmd).ExecuteNonQuery();
			}
			db.Commit();
		}

		private static void CleanupTransaction(SQLiteConnection db)
		{
			try
			{
				// Errors from the rollback itself are ignored, so the original failure still ends
				// in a return of false.
				db.Rollback();
			}
			catch{}
		}
	}
}
