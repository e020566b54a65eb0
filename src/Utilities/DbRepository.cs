using System;
using SQLite.Net;
using SQLite.Net.Interop;

namespace Applied.DataStorage
{
	/// <summary>
	/// Holds one connection. Db is null before Initialize and again after Shutdown.
	/// </summary>
	public class DbRepository
	{
		public SQLiteConnection Db { get; private set; }

		public void Shutdown()
		{
			Db?.Close();
			// Clearing Db lets Shutdown run twice without error.
			Db = null;
		}

		/// <summary>
		/// Runs a raw SQL script line by line within a transaction.
		/// </summary>
		/// <param name="script"></param>
		/// <returns></returns>
		public bool RunScript(string script)
		{
			if (script == null)
				throw new ArgumentNullException(nameof(script));
			// The script runs line by line inside one transaction. SQL failures are reported as
			// false rather than thrown.
			return ExecuteCommand(new NonQuerySql { Sql = script });
		}

		/// <summary>
		/// Executes a generic command against the database.
		/// </summary>
		/// <param name="dbCommand"></param>
		/// <returns></returns>
		public bool ExecuteCommand(IDbCommand dbCommand)
		{
			if (dbCommand == null)
				throw new ArgumentNullException(nameof(dbCommand));
			return dbCommand.TryExecute(Db);
		}
		public void Initialize(ISQLitePlatform platformin, string dbPathin, IBlobSerializer serializerin)
		{
			if (platformin == null)
				throw new ArgumentNullException(nameof(platformin));
			if (dbPathin == null)
				throw new ArgumentNullException(nameof(dbPathin));
			Db = new SQLiteConnection(platformin, dbPathin,false,serializerin);
		}
	}
}
