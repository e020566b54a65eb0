// Stand-in for SQLite.Net-PCL, which the package registry does not serve.
// It holds only the members the library calls and hands the real SQLite work on to
// the served package sqlite-net-pcl (namespace SQLite).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SQLite.Net.Interop;

namespace SQLite.Net.Interop
{
    /// <summary>
    /// The platform a host hands in. sqlite-net-pcl brings its own SQLite engine,
    /// so nothing is called on it.
    /// </summary>
    public interface ISQLitePlatform
    {
    }
}

namespace SQLite.Net.Platform.Generic
{
    /// <summary>
    /// The platform for a host on .NET.
    /// </summary>
    public class SQLitePlatformGeneric : ISQLitePlatform
    {
    }
}

namespace SQLite.Net
{
    /// <summary>
    /// Serializer of blob columns that a host may hand in.
    /// </summary>
    public interface IBlobSerializer
    {
    }

    public class SQLiteConnection : SQLite.SQLiteConnection
    {
        public SQLiteConnection(ISQLitePlatform platform, string databasePath, bool storeDateTimeAsTicks, IBlobSerializer serializer)
            : base(databasePath, storeDateTimeAsTicks)
        {
        }

        public new TableQuery<T> Table<T>() where T : new()
        {
            return new TableQuery<T>(base.Table<T>(), null);
        }
    }

    public class TableMapping : SQLite.TableMapping
    {
        public TableMapping(ISQLitePlatform platform, Type type) : base(type)
        {
        }
    }

    /// <summary>
    /// A query on one table; the selector of Select is applied to each row read.
    /// </summary>
    public class TableQuery<T> : IEnumerable<T> where T : new()
    {
        private readonly SQLite.TableQuery<T> _query;
        private readonly Func<T, T> _selector;

        internal TableQuery(SQLite.TableQuery<T> query, Func<T, T> selector)
        {
            _query = query;
            _selector = selector;
        }

        public TableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            return new TableQuery<T>(_query.Where(predicate), _selector);
        }

        public TableQuery<T> Take(int count)
        {
            return new TableQuery<T>(_query.Take(count), _selector);
        }

        public TableQuery<T> OrderByDescending<TValue>(Expression<Func<T, TValue>> orderExpression)
        {
            return new TableQuery<T>(_query.OrderByDescending(orderExpression), _selector);
        }

        public TableQuery<T> Select(Func<T, T> selector)
        {
            return new TableQuery<T>(_query, selector);
        }

        public int Count()
        {
            return _query.Count();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return (_selector == null ? _query : _query.Select(_selector)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
