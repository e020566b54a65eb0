/*
 * Gives plain read, write, delete, update and search access to the Groups table over a shared
 * SQLite connection. Two joined queries pair Groups keys with their GroupData blobs. Each
 * operation locks on the connection object, the same lock that other table-ops classes on that
 * connection take. The platform passed in is needed only to build the TableMapping for the joined
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Schema;
using SQLite.Net;
using SQLite.Net.Interop;

namespace ZENVANIX.DataStorage_PCL
{
    public class GroupTableOps2
    {
        private readonly SQLiteConnection _db;
        private ISQLitePlatform platform;
        private ISizeEnforce _sizeEnforcer;

        public GroupTableOps2(SQLiteConnection dbin, ISQLitePlatform platformin, ISizeEnforce enforcer = null)
        {
            if (dbin == null)
                throw new ArgumentNullException("dbin");

            _db = dbin;

            platform = platformin;
            _sizeEnforcer = enforcer;
        }

        /// <summary>
        /// Drops the Groups table itself, not just its rows; later Table&lt;GroupsTableRow&gt;
        /// queries hit a missing table until it is created again.
        /// </summary>
        public void Drop()
        {
            if (_db != null)
            {
                lock (_db)
                {
                    _db.DropTable<GroupsTableRow>();
                }
            }
        }

        /// <summary>
        /// Returns all Groups rows in the table's natural order; Select(f =&gt; f) leaves the rows
        /// unchanged.
        /// </summary>
        public List<GroupsTableRow> Read()
        {
            if (_db == null)
                return null;

            lock (_db)
            {
                return _db.Table<GroupsTableRow>().Select(f => f).ToList();
            }
        }

        public void Write(GroupsTableRow infoin)
        {
            if (infoin == null)
                throw new ArgumentNullException("SQL Write infoin");

            _sizeEnforcer?.EnforceSize();

            if (_db != null)
            {
                lock (_db)
                {
                    _db.Insert(infoin, typeof(GroupsTableRow));
                }
            }
        }

        public void Delete(GroupsTableRow infoin)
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

        public void Update(GroupsTableRow infoin)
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
        /// sqlite-net turns Take(limitin) into a SQL LIMIT, so 10 returns at most ten rows, with no
        /// ordering applied.
        /// </summary>
        public List<GroupsTableRow> Read(int limitin)
        {
            if (_db == null)
                return null;

            lock (_db)
            {
                return _db.Table<GroupsTableRow>().Select(f => f).Take(limitin).ToList();
            }
        }

        /// <summary>
        /// Same contract as the other GetCount methods: any SQL containing "count" in any letter
        /// case, run as a scalar int.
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
        /// sqlite-net translates the predicate into a SQL WHERE clause, which executes when ToList
        /// runs.
        /// </summary>
        public List<GroupsTableRow> Search(System.Linq.Expressions.Expression<Func<GroupsTableRow, bool>> expin)
        {
            if (expin == null)
                throw new ArgumentNullException("expin");

            if (_db == null)
                return null;

            lock (_db)
            {
                TableQuery<GroupsTableRow> table = _db.Table<GroupsTableRow>().Where(expin);
                return ((table != null) ? table.ToList() : null);
            }
        }

        /// <summary>
        /// Rows are mapped to GroupsTableRow by column name, so the SQL should select Groups
        /// columns; args fill the ? placeholders in order.
        /// </summary>
        public List<GroupsTableRow> Search(string sqlExpression, params object[] args)
        {
            if (sqlExpression == null)
                throw new ArgumentNullException("sqlExpression");

            if (args == null)
                throw new ArgumentNullException("args");

            if (_db == null)
                return null;

            IEnumerable<GroupsTableRow> table = null;
            lock (_db)
            {
                table = _db.Query<GroupsTableRow>(sqlExpression, args);
            }

            return ((table != null) ? table.ToList() : null);
        }

        /// <summary>
        /// The TableMapping over GroupJoined maps the three selected columns to its same-named
        /// properties, so each returned object is a GroupJoined. LIKE 'DYE%' keeps keys starting
        /// with DYE in any ASCII case, and the inner join drops groups that have no GroupData row.
        /// </summary>
        public List<object> GetDyes()
        {
            TableMapping map = new TableMapping(platform, typeof(GroupJoined));
            List<object> table = null;

            lock (_db)
            {
                //find _id from Groups table
                table = _db.Query(map, "SELECT Groups.GroupDataId,Groups.GroupKey,GroupData.BlobData FROM Groups JOIN GroupData ON GroupData._id=Groups.GroupDataId WHERE Groups.GroupKey LIKE 'DYE%'");
            }

            return table;
        }

        /// <summary>
        /// Same joined query as GetDyes, for keys starting with PROTEIN.
        /// </summary>
        public List<object> GetProteins()
        {
            TableMapping map = new TableMapping(platform, typeof(GroupJoined));
            List<object> table = null;

            lock (_db)
            {
                //find _id from Groups table
                table = _db.Query(map, "SELECT Groups.GroupDataId,Groups.GroupKey,GroupData.BlobData FROM Groups JOIN GroupData ON GroupData._id=Groups.GroupDataId WHERE Groups.GroupKey LIKE 'PROTEIN%'");
            }

            return table;
        }
    }

    /// <summary>
    /// Row shape for the Groups and GroupData join; property names must match the selected column
    /// names for the mapping to fill them.
    /// </summary>
    public class GroupJoined
    {
        public Guid GroupDataId { get; set; }
        public string GroupKey { get; set; }
        public string BlobData { get; set; }
    }
}
