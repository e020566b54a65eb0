using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Schema;
using SQLite.Net;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// Table operations for the Tags rows of one connection. Every database call runs under a lock
    /// on the connection, so callers that share it are serialized.
    /// </summary>
    public class TagTableOps
    {
        private readonly SQLiteConnection _db;
        private ISizeEnforce _sizeEnforcer;

        public TagTableOps(SQLiteConnection dbin, ISizeEnforce enforcer = null)
        {
            if (dbin == null)
                throw new ArgumentNullException(nameof(dbin));
            _db = dbin;
            _sizeEnforcer = enforcer;
        }

        /// <summary>
        /// Drops the entire table.
        /// </summary>
        public void Drop()
        {
            if (_db != null)
            {
                lock (_db)
                {
                    _db.DropTable<TagsTableRow>();
                }
            }
        }

        /// <summary>
        /// Reads the entire table.  Beware of memory constraints.
        /// </summary>
        public List<TagsTableRow> Read()
        {
            if (_db == null) return null;

            lock (_db)
            {
                return _db.Table<TagsTableRow>().Select(f => f).ToList();
            }
        }

        /// <summary>
        /// Writes the contents of infoin to the database
        /// </summary>
        public void Write(TagsTableRow infoin)
        {
            if (infoin == null)
                throw new ArgumentNullException("SQL Write infoin");
            // Runs before the lock is taken and before the insert. A null enforcer skips it.
            // Update does the same, and Delete never calls it.
            _sizeEnforcer?.EnforceSize();
            if (_db != null)
            {
                lock (_db)
                {
                    _db.Insert(infoin, typeof(TagsTableRow));
                }
            }
        }

        /// <summary>
        /// Removes the given row from the table.
        /// </summary>
        public void Delete(TagsTableRow infoin)
        {
            if (infoin == null)
                throw new ArgumentNullException("SQL Delete infoin");
            if (_db != null)
            {
                lock (_db)
                {
                    _db.Delete(infoin);
                }
            }
        }

        /// <summary>
        /// Update the row in the database with the same guid.
        /// </summary>
        /// <param name="infoin"></param>
        public void Update(TagsTableRow infoin)
        {
            if (infoin == null)
                throw new ArgumentException("SQL Update infoin");
            _sizeEnforcer?.EnforceSize();
            if (_db != null)
            {
                lock (_db)
                {
                    _db.Update(infoin);
                }
            }
        }

        /// <summary>
        /// Reads a limited number of rows from database table.
        /// </summary>
        /// <param name="limitin">Maximum number of rows to retrieve.</param>
        /// <returns></returns>
        public List<TagsTableRow> Read(int limitin)
        {
            if (_db == null) return null;

            lock (_db)
            {
                // No ordering is applied, so which rows make up the limit follows the table's own
                // order.
                return _db.Table<TagsTableRow>().Select(f => f).Take(limitin).ToList();
            }
        }

        /// <summary>
        /// Search the table for elements for which the predicate function is true.
        /// </summary>
        /// <param name="expin"></param>
        /// <returns></returns>
        public List<TagsTableRow> Search(System.Linq.Expressions.Expression<Func<TagsTableRow, bool>> expin)
        {
            if (expin == null)
                throw new ArgumentNullException(nameof(expin));
            if (_db == null) return null;

            lock (_db)
            {
                TableQuery<TagsTableRow> table = _db.Table<TagsTableRow>().Where(expin);
                return table != null?table.ToList():null;
            }
        }

        /// <summary>
        /// The expression runs as given, with no parameters bound, and must return a single integer
        /// value.
        /// </summary>
        public int GetCount(string sqlExpression)
        {
            int retVal = 0;
            lock (_db)
            {
                retVal = _db.ExecuteScalar<int>(sqlExpression);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the tags of measurements whose DateTime lies strictly between the bounds. For
        /// example, with 200 and 400 a measurement at 300 matches and one at 200 does not. A
        /// negative StartTime ignores both bounds. Tags whose measurementId has no Measurement row
        /// are never returned.
        /// </summary>
        public List<string> ReadTagsInRange(long StartTime, long EndTime)
        {
            string retVal = null;
            lock (_db)
            {
                if (StartTime < 0)
                {
                    // group_concat yields NULL when no row joins, which leaves retVal null and the
                    // result an empty list rather than null.
                    retVal = _db.ExecuteScalar<string>("SELECT group_concat(Tags,'|') FROM Measurement JOIN Tags WHERE Tags.measurementId=Measurement._id");
                }
                else
                {
                    retVal = _db.ExecuteScalar<string>("SELECT group_concat(Tags,'|') FROM Measurement JOIN Tags WHERE Tags.measurementId=Measurement._id AND DateTime > ? AND DateTime < ?", StartTime, EndTime);
                }
            }
            var listret = new List<string>();
            if (retVal != null)
            {
                // Splitting on '|' also splits any tag that itself contains '|'.
                listret = new List<string>(retVal.Split('|'));
                // The tests expect blank tags such as "" and " " to be gone after this.
                listret = ZENVANIX.DataStorage.TagUtilities.RemoveEmptyTags(listret);
            }

            return listret;
        }

        /// <summary>
        /// Search using a SQL expression. Expression must return records from
        /// Tags table.
        /// </summary>
        /// <param name="sqlExpression">SQL expression, optionally with
        /// parameter placeholders</param>
        /// <param name="args">Arguments that are bound to the parameters
        /// of the SQL expression</param>
        /// <returns>List of matching Tags records</returns>
        public List<TagsTableRow> Search(string sqlExpression, params object[] args)
        {
            if (sqlExpression == null)
                throw new ArgumentNullException(nameof(sqlExpression));
            if (args == null)
                throw new ArgumentNullException(nameof(args));
            if (_db == null) return null;

            IEnumerable<TagsTableRow> table = null;
            lock (_db)
            {
                // Arguments are bound to the placeholders in order.
                table = _db.Query<TagsTableRow>(sqlExpression, args);
            }
            return table != null ? table.ToList() : null;

        }
    }
}
