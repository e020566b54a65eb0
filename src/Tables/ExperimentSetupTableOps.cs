/*
 * Wraps one SQLite connection with create, drop, read, write, update, delete, count and search
 * operations for ExperimentSetupTableRow. Every operation locks on the connection object itself,
 * so instances that share a connection run their calls one at a time. Write and Update first ask
 * the optional size enforcer to enforce size before touching the table. Reads and searches return
 * lists that are filled before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite.Net;
using System.Linq.Expressions;
using DataStorage.Schema;

namespace ZENVANIX.DataStorage_PCL
{
    public class ExperimentSetupTableOps
    {
        private readonly SQLiteConnection _db;
        /// <summary>
        /// Optional; when it is null, Write and Update skip size enforcement.
        /// </summary>
        private ISizeEnforce _sizeEnforcer;

        public ExperimentSetupTableOps(SQLiteConnection dbin, ISizeEnforce enforcer = null)
        {
            // The connection is readonly and checked here, so every later method can lock on it.
            if (dbin == null) throw new ArgumentNullException("dbin");

            _db = dbin;
            _sizeEnforcer = enforcer;
        }

        public void Drop()
        {
            if (_db != null)
            {
                lock (_db)
                {
                    _db.DropTable<ExperimentSetupTableRow>();
                }
            }
        }

        public List<ExperimentSetupTableRow> Read()
        {
            if (_db == null) return null;

            lock (_db)
            {
                // ToList runs inside the lock, so all rows are fetched before another caller can
                // use the connection.
                return _db.Table<ExperimentSetupTableRow>().Select(f => f).ToList();
            }
        }

        public void CreateNew()
        {
            lock (_db)
            {
                // CreateTable builds the table from the row type's mapping and leaves an existing
                // table in place.
                _db.CreateTable<ExperimentSetupTableRow>();
            }
        }

        public void Write(ExperimentSetupTableRow infoin)
        {
            if (infoin == null) throw new ArgumentNullException("SQL Write infoin");

            // Enforcement runs before the insert and outside the connection lock.
            if (_sizeEnforcer != null)
                _sizeEnforcer.EnforceSize();

            if (_db != null)
            {
                lock (_db)
                {
                    _db.Insert(infoin);
                }
            }
        }

        public void Delete(ExperimentSetupTableRow infoin)
        {
            if (infoin == null) throw new ArgumentNullException("SQL Delete infoin");

            if (_db != null)
            {
                lock (_db)
                {
                    _db.Delete(infoin);
                }

            }
        }

        public void Update(ExperimentSetupTableRow infoin)
        {
            // This null check throws ArgumentException rather than ArgumentNullException.
            if (infoin == null) throw new ArgumentException("SQL Update infoin");

            if (_sizeEnforcer != null)
                _sizeEnforcer.EnforceSize();

            if (_db != null)
            {
                lock (_db)
                {
                    _db.Update(infoin);
                }
            }
        }

        public List<ExperimentSetupTableRow> Read(int limitin)
        {
            if (_db == null) return null;
            lock (_db)
            {
                // Take caps the result at limitin rows in the order the table returns them; for
                // example, 5 on a table of 3 rows gives 3.
                return _db.Table<ExperimentSetupTableRow>().Select(f => f).Take(limitin).ToList();
            }
        }

        public int GetCount(string sqlExpression)
        {
            // The test is a case-insensitive substring match, so "SELECT COUNT(*) FROM T" passes;
            // the first column of the first result row is returned as an int.
            if (!sqlExpression.ToLower().Contains("count"))
                throw new ArgumentException("SQL string must contain COUNT command");

            int ret = 0;

            lock (_db)
            {
                ret = _db.ExecuteScalar<int>(sqlExpression);
            }

            return ret;
        }

        public List<ExperimentSetupTableRow> Search(Expression<Func<ExperimentSetupTableRow, bool>> expin)
        {
            if (expin == null) throw new ArgumentNullException("expin");
            if (_db == null) return null;

            lock (_db)
            {
                // The expression is translated to SQL by the query provider, so it may only use
                // members and operators the provider can translate.
                TableQuery<ExperimentSetupTableRow> q = _db.Table<ExperimentSetupTableRow>().Where(expin);
                return q == null ? null : q.ToList();
            }
        }

        public List<ExperimentSetupTableRow> Search(string sqlExpression, params object[] args)
        {
            if (sqlExpression == null) throw new ArgumentNullException("sqlExpression");
            if (args == null) throw new ArgumentNullException("args");
            if (_db == null) return null;

            IEnumerable<ExperimentSetupTableRow> q = null;
            lock (_db)
            {
                // The args fill the ? placeholders in order; for example, ("... WHERE
                // MeasurementId=?", id) binds id to the single placeholder.
                q = _db.Query<ExperimentSetupTableRow>(sqlExpression, args);
            }

            return q == null ? null : q.ToList();
        }
    }
}
