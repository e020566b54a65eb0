/*
 * Provides locked table operations on one SQLite connection for GroupDataTableRow: drop, read,
 * write, update, delete, count and search by expression or by SQL. Each call locks on the
 * connection object, so the same connection shared across several wrappers is never used by two of
 * these calls at once. Write and Update call the size enforcer first when one was given. The
 * export reads group data through the SQL Search overload.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SQLite.Net;
using SQLite.Net.Interop;
using System.Linq;
using DataStorage.Schema;

namespace ZENVANIX.DataStorage_PCL
{
    public class GroupDataTableOps
    {
        private readonly SQLiteConnection _db;
        ISQLitePlatform platform;
        /// <summary>
        /// When it is null, no size limit is applied before writes or updates.
        /// </summary>
        private ISizeEnforce _sizeEnforcer;

        public GroupDataTableOps(SQLiteConnection dbin, ISQLitePlatform platformin, ISizeEnforce enforcer = null)
        {
            // The connection is readonly and rejected here if null, which keeps the later locks
            // valid.
            if (dbin == null) throw new ArgumentNullException("dbin");

            _db = dbin;
            platform = platformin;
            _sizeEnforcer = enforcer;
        }

        public void Drop()
        {
            if (_db != null)
            {
                lock (_db)
                {
                    _db.DropTable<GroupDataTableRow>();
                }
            }
        }

        public List<GroupDataTableRow> Read()
        {
            if (_db == null) return null;

            lock (_db)
            {
                // The list is materialized while the lock is held.
                return _db.Table<GroupDataTableRow>().Select(f => f).ToList();
            }
        }

        public void Write(GroupDataTableRow infoin)
        {
            if (infoin == null) throw new ArgumentNullException("SQL Write infoin");

            // Runs ahead of the insert, so any trimming happens before the new row is added.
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

        public void Delete(GroupDataTableRow infoin)
        {
            if (infoin == null) throw new ArgumentNullException("SQL Delete infoin");

            if (_db != null)
            {
                lock (_db)
                {
                    // Delete locates the row by the primary key of the row type's mapping.
                    _db.Delete(infoin);
                }

            }
        }

        public void Update(GroupDataTableRow infoin)
        {
            // This null check throws ArgumentException, not ArgumentNullException.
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

        public List<GroupDataTableRow> Read(int limitin)
        {
            if (_db == null) return null;
            lock (_db)
            {
                // Returns at most limitin rows; a table with 2 rows and a limit of 10 yields 2.
                return _db.Table<GroupDataTableRow>().Select(f => f).Take(limitin).ToList();
            }
        }

        public int GetCount(string sqlExpression)
        {
            // Any text containing "count" in any letter case passes this check.
            if (!sqlExpression.ToLower().Contains("count"))
                throw new ArgumentException("SQL string must contain COUNT command");

            int ret = 0;

            lock (_db)
            {
                ret = _db.ExecuteScalar<int>(sqlExpression);
            }

            return ret;
        }

        public List<GroupDataTableRow> Search(Expression<Func<GroupDataTableRow, bool>> expin)
        {
            if (expin == null) throw new ArgumentNullException("expin");
            if (_db == null) return null;

            lock (_db)
            {
                TableQuery<GroupDataTableRow> q = _db.Table<GroupDataTableRow>().Where(expin);
                // The query runs when ToList enumerates it, inside the lock.
                return q == null ? null : q.ToList();
            }
        }

        public List<GroupDataTableRow> Search(string sqlExpression, params object[] args)
        {
            if (sqlExpression == null) throw new ArgumentNullException("sqlExpression");
            if (args == null) throw new ArgumentNullException("args");
            if (_db == null) return null;

            IEnumerable<GroupDataTableRow> q = null;
            lock (_db)
            {
                // The parameters are bound to the ? marks positionally, as in the export's "WHERE
                // _id=?" query.
                q = _db.Query<GroupDataTableRow>(sqlExpression, args);
            }

            return q == null ? null : q.ToList();
        }
    }
}
