/*
 * Gives direct row access to the Measurement table through a shared SQLite connection: full and
 * limited reads with the newest first, insert, delete, update, searches, counts and an experiment
 * rename. Every database call runs under a lock on the connection object. Inserts, updates and
 * renames first run the optional size enforcer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLite.Net;
using SQLite.Net.Interop;
using DataStorage.Schema;

namespace ZENVANIX.DataStorage_PCL
{
    public class MeasurementTableOps
    {
        private readonly SQLiteConnection _db;
        private ISizeEnforce _sizeEnforcer;

        public MeasurementTableOps(SQLiteConnection dbin, ISizeEnforce enforcer = null)
        {
            if (dbin == null)
                throw new ArgumentNullException("dbin");

            _db = dbin;
            _sizeEnforcer = enforcer;
        }

        /// <summary>
        /// Drops the Measurement table itself, which the experiment summaries in GroupTableOps also
        /// query.
        /// </summary>
        public void Drop()
        {
            lock (_db)
            {
                if (_db != null)
                    _db.DropTable<MeasurementTableRow>();
            }
        }

        /// <summary>
        /// Loads every row into memory, newest DateTime first.
        /// </summary>
        public List<MeasurementTableRow> Read()
        {
            if (_db == null)
                return null;

            lock (_db)
            {
                return _db.Table<MeasurementTableRow>().OrderByDescending(f => f.DateTime).ToList();
            }
        }

        /// <summary>
        /// The null check sits inside the _db test, and the enforcer runs before the lock is taken.
        /// </summary>
        public void Write(MeasurementTableRow infoin)
        {
            if (_db != null)
            {
                if (infoin == null)
                    throw new ArgumentNullException("SQL Write infoin");

                _sizeEnforcer?.EnforceSize();

                lock (_db)
                {
                    _db.Insert(infoin, typeof(MeasurementTableRow));
                }
            }
        }

        public void Delete(MeasurementTableRow infoin)
        {
            if (_db != null)
            {
                if (infoin == null)
                    throw new ArgumentNullException("SQL Delete infoin");

                lock (_db)
                {
                    _db.Delete(infoin);
                }
            }
        }

        public void Update(MeasurementTableRow infoin)
        {
            if (_db != null)
            {
                if (infoin == null)
                    throw new ArgumentException("SQL Update infoin");

                _sizeEnforcer?.EnforceSize();

                lock (_db)
                {
                    _db.Update(infoin);
                }
            }
        }

        /// <summary>
        /// Ordering happens before Take, so 5 returns the five most recent measurements.
        /// </summary>
        public List<MeasurementTableRow> Read(int limitin)
        {
            if (_db == null)
                return null;

            lock (_db)
            {
                return _db.Table<MeasurementTableRow>().OrderByDescending(f => f.DateTime).Take(limitin).ToList();
            }
        }

        /// <summary>
        /// Accepts any SQL whose text contains "count", checked case-insensitively, and returns the
        /// first column of the first row as an int.
        /// </summary>
        public int GetCount(string sqlExpression)
        {
            if (!sqlExpression.ToLower().Contains("count"))
                throw new ArgumentException("SQL string must contain COUNT command");

            int count = 0;
            lock (_db)
            {
                count = _db.ExecuteScalar<int>(sqlExpression);
            }

            return count;
        }

        /// <summary>
        /// sqlite-net translates the predicate into a WHERE clause, which runs when ToList
        /// executes.
        /// </summary>
        public List<MeasurementTableRow> Search(System.Linq.Expressions.Expression<Func<MeasurementTableRow, bool>> expin)
        {
            if (expin == null)
                throw new ArgumentNullException("expin");

            if (_db == null)
                return null;

            lock (_db) {
                TableQuery<MeasurementTableRow> table = _db.Table<MeasurementTableRow>().Where(expin);
                return (table != null) ? table.ToList() : null;
            }
        }

        /// <summary>
        /// Renames every row of the experiment in one UPDATE. Null arguments become empty strings,
        /// so a null id targets rows whose ExperimentId is empty. Here the enforcer runs inside the
        /// lock, unlike in Write and Update.
        /// </summary>
        public void UpdateExperimentName(string ExperimentId, string NewExperimentName)
        {
            lock (_db) {
                _sizeEnforcer?.EnforceSize();
                _db.ExecuteScalar<int>("UPDATE Measurement SET ExperimentName=? WHERE ExperimentId=?", NewExperimentName ?? string.Empty, ExperimentId ?? string.Empty);
            }
        }

        /// <summary>
        /// The SQL should return Measurement columns, which are mapped by name; args fill the ?
        /// placeholders in order.
        /// </summary>
        public List<MeasurementTableRow> Search(string sqlExpression, params object[] args)
        {
            if (sqlExpression == null)
                throw new ArgumentNullException("sqlExpression");

            if (args == null)
                throw new ArgumentNullException("args");

            if (_db == null)
                return null;

            IEnumerable<MeasurementTableRow> table = null;
            lock (_db)
            {
                table = _db.Query<MeasurementTableRow>(sqlExpression, args);
            }

            return (table != null) ? table.ToList() : null;

        }
    }
}
