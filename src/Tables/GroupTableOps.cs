/*
 * Builds per-experiment summaries and method lists from the Measurement, Tags, Groups and
 * GroupData tables of one shared SQLite connection. Read and Search first fetch one Measurement
 * row per ExperimentId. While still holding the lock, they then issue further COUNT, MIN, MAX and
 * group_concat queries for each experiment, so one call blocks other users of the connection until
 * every summary is built. The AppType column packs major type and type as "Major^Type", and Read,
 * Search, GetAppTypes and GetAppMajorTypes all unpack it. Write and Update call the optional size
 * enforcer before touching the table; Delete does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Schema;
using SQLite.Net;
using SQLite.Net.Interop;
using ZENVANIX.DataStorage;

namespace ZENVANIX.DataStorage_PCL
{
    public class GroupTableOps
    {
        /// <summary>
        /// Every method locks on this connection object, so this class and any other table-ops
        /// class built on the same connection serialize their database work with each other.
        /// </summary>
        private readonly SQLiteConnection _db;
        private ISQLitePlatform platform;
        /// <summary>
        /// Optional; when null, the EnforceSize calls are skipped through the null-conditional
        /// operator.
        /// </summary>
        private ISizeEnforce _sizeEnforcer;

        /// <summary>
        /// Elapsed milliseconds of the most recent Search query call, overwritten on each Search;
        /// Read and the other methods leave it unchanged.
        /// </summary>
        public long timing;

        /// <summary>
        /// Only the connection is checked for null; the platform and enforcer are stored as given.
        /// </summary>
        public GroupTableOps(SQLiteConnection dbin, ISQLitePlatform platformin, ISizeEnforce enforcer = null)
        {
            if (dbin == null)
                throw new ArgumentNullException("dbin");

            _db = dbin;

            platform = platformin;
            _sizeEnforcer = enforcer;
        }

        public void Drop()
        {
        }

        /// <summary>
        /// Builds one ExperimentDetails per experiment that has Sample rows. The GROUP BY yields
        /// one bare row per ExperimentId, and SQLite takes its name, AppType, serial and the
        /// DateTime used for the descending order from one row of that group.
        /// </summary>
        public List<ExperimentDetails> Read()
        {
            List<ExperimentDetails> returninfo = new List<ExperimentDetails>();
            lock (_db)
            {
                if (_db == null)
                    return null;

                IEnumerable<MeasurementTableRow> table = _db.Query<MeasurementTableRow>("SELECT * FROM Measurement WHERE MeasurementType='Sample' GROUP BY ExperimentId ORDER BY DateTime DESC");
                // One iteration per experiment, and each one issues four more scalar queries, so
                // cost grows with the number of experiments.
                foreach (MeasurementTableRow infoin in table)
                {
                    ExperimentDetails detail = new ExperimentDetails()
                    {
                        ExperimentId = infoin.ExperimentId
                    };

                    detail.ExperimentName = infoin.ExperimentName;

                    //split the ^ delimited application-type and major-type field here
                    if (infoin.AppType != null && infoin.AppType.Contains("^"))
                    {
                        // Example: "Chem^Assay" gives major type "Chem" and type "Assay". With
                        // more carets only the first two parts are used, and without a caret the
                        // major type stays unset.
                        string[] temparray = infoin.AppType.Split('^');
                        detail.ApplicationType = temparray[1];
                        detail.ApplicationMajorType = temparray[0];
                    }
                    else
                    {
                        detail.ApplicationType = infoin.AppType;
                    }
                    detail.SerialNumber = infoin.BenchSerialNumber;

                    // Counts only Sample rows of the experiment, matching the filter of the
                    // grouping query; the id is bound as a string parameter.
                    detail.MeasurementCount = _db.ExecuteScalar<int>("SELECT COUNT(*) FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId=?", detail.ExperimentId.ToString());

                    // DateTime holds ticks, so MIN and MAX give the earliest and latest Sample
                    // times, which are turned back into DateTime values below.
                    long firsttime = _db.ExecuteScalar<long>("SELECT MIN(DateTime) FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId=?", detail.ExperimentId.ToString());
                    long lasttime = _db.ExecuteScalar<long>("SELECT MAX(DateTime) FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId=?", detail.ExperimentId.ToString());

                    // new DateTime(long) reads the value as ticks; a value outside DateTime's tick
                    // range throws ArgumentOutOfRangeException.
                    detail.FirstMeasurementTime = new DateTime(firsttime);
                    detail.LastMeasurementTime = new DateTime(lasttime);

                    // Concatenates the Tags column, with '|' between values, over all tag rows
                    // joined to this experiment's measurements of any MeasurementType. When no
                    // rows match, the result is null or empty and detail.Tags keeps its default.
                    string tags = _db.ExecuteScalar<string>("SELECT group_concat(Tags,'|') FROM Measurement JOIN Tags WHERE Tags.measurementId=Measurement._id AND ExperimentId=?", detail.ExperimentId.ToString());

                    if (!string.IsNullOrEmpty(tags))
                    {
                        // Example: "a|b|a" splits to a, b, a; Distinct keeps a, b in first-seen
                        // order, and the list then passes through TagUtilities.RemoveEmptyTags.
                        detail.Tags = new List<string>(tags.Split('|'));
                        detail.Tags = detail.Tags.Distinct().ToList();
                        detail.Tags = TagUtilities.RemoveEmptyTags(detail.Tags);
                    }

                    returninfo.Add(detail);
                }
            }
            return returninfo;
        }

        /// <summary>
        /// A null row throws before the enforcer runs; the enforcer runs before the lock is taken
        /// and the row inserted.
        /// </summary>
        public void Write(MeasurementTableRow infoin)
        {
            if (infoin == null)
                throw new ArgumentNullException("SQL Write infoin");

            _sizeEnforcer?.EnforceSize();

            if (_db != null)
            {
                lock (_db)
                {
                    _db.Insert(infoin, typeof(MeasurementTableRow));
                }
            }
        }

        /// <summary>
        /// Unlike Write and Update, deleting skips the size enforcer; sqlite-net matches the row to
        /// delete by its primary key.
        /// </summary>
        public void Delete(MeasurementTableRow infoin)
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
        /// Calls the enforcer, then updates the row whose primary key matches infoin, writing all
        /// its mapped columns.
        /// </summary>
        public void Update(MeasurementTableRow infoin)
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

        //optimized way to get a list of all possible AppTypeSearchables in the DB
        public List<string> GetSearchableAppTypes(string sqlin)
        {
            if (_db == null)
                return null;

            string applicationstrings = null;

            lock (_db)
            {
                // sqlin is run as given and must return one string with values joined by '|', such
                // as a group_concat result; for example, "x|y|x" gives x, y. A null or empty
                // result gives an empty list here, whereas GetAppTypes and GetAppMajorTypes return
                // null in that case.
                applicationstrings = _db.ExecuteScalar<string>(sqlin);
            }

            List<string> returninfo = new List<string>();

            //split the group_concat string by |
            if (!string.IsNullOrEmpty(applicationstrings))
            {
                foreach (string data in applicationstrings.Split('|'))
                {
                    returninfo.Add(data);
                }

                //remove duplicates
                returninfo = returninfo.Distinct().ToList();
            }

            return returninfo;
        }

        //optimized way to get a list of all possible AppTypess in the DB
        public List<string> GetAppTypes(string sqlin)
        {
            if (_db == null)
                return null;

            List<string> returninfo = null;
            string applicationstrings = null;

            lock (_db)
            {
                // Same scalar contract as GetSearchableAppTypes: the caller's SQL returns one
                // '|'-joined string.
                applicationstrings = _db.ExecuteScalar<string>(sqlin);
            }

            //split the group_concat string by |
            if (!string.IsNullOrEmpty(applicationstrings))
            {
                returninfo = new List<string>();
                foreach (string data in applicationstrings.Split('|'))
                {
                    //split by ^ for majortype and type
                    if (data.Contains("^"))
                    {
                        // Keeps the part after the first caret, or the whole value when there is
                        // no caret; for example, "Chem^Assay|Assay|Bio^Cell" gives Assay, Cell
                        // after Distinct.
                        string[] individualstrings = data.Split('^');
                        returninfo.Add(individualstrings[1]);
                    }
                    else
                    {
                        returninfo.Add(data);
                    }
                }

                //remove duplicates
                returninfo = returninfo.Distinct().ToList();
            }

            return returninfo;
        }

        //optimized way to get a list of all possible AppMajorTypes in the DB
        public List<string> GetAppMajorTypes(string sqlin)
        {
            if (_db == null)
                return null;

            List<string> returninfo = null;
            string applicationstrings = null;

            lock (_db)
            {
                applicationstrings = _db.ExecuteScalar<string>(sqlin);
            }

            //split the group_concat string by |
            if (!string.IsNullOrEmpty(applicationstrings))
            {
                returninfo = new List<string>();
                foreach (string data in applicationstrings.Split('|'))
                {
                    //split by ^ for majortype and type
                    if (data.Contains("^"))
                    {
                        string[] individualstrings = data.Split('^');
                        returninfo.Add(individualstrings[0]);
                    }
                    else
                    {
                        // Values without a caret count as "Unknown", so
                        // "Chem^Assay|Assay|Bio^Cell" gives Chem, Unknown, Bio.
                        returninfo.Add("Unknown");
                    }
                }

                //remove duplicates
                returninfo = returninfo.Distinct().ToList();
            }

            return returninfo;
        }

        /// <summary>
        /// Builds one CustomMethodDetails per Groups row whose GroupKey contains CUSTOMMETHOD
        /// anywhere; SQLite's LIKE ignores ASCII case, so lowercase keys match too.
        /// </summary>
        public List<CustomMethodDetails> GetCustomMethods()
        {
            if (_db == null)
                return null;

            List<CustomMethodDetails> returninfo = new List<CustomMethodDetails>();

            //find _id from Groups table
            lock (_db)
            {
                string sql = "SELECT * FROM Groups WHERE GroupKey LIKE '%CUSTOMMETHOD%'";
                IEnumerable<GroupsTableRow> table = _db.Query<GroupsTableRow>(sql);

                foreach (GroupsTableRow infoin in table)
                {
                    CustomMethodDetails detail = new CustomMethodDetails();

                    detail.GroupId = infoin.GroupId;
                    detail.MethodType = infoin.GroupKey;
                    detail.MethodDetails = infoin.ItemSpecificData;

                    // Looks up the group's data row by id, with one query per group inside the
                    // lock. When no row matches, SerializedParametersInfo stays unset and the
                    // detail is still added.
                    sql = "SELECT * FROM GroupData WHERE _id=?";
                    IEnumerable<GroupDataTableRow> methoddata = _db.Query<GroupDataTableRow>(sql, infoin.GroupDataId.ToString());

                    if (methoddata != null && methoddata.Any())
                    {
                        detail.SerializedParametersInfo = methoddata.First().BlobData;
                    }

                    returninfo.Add(detail);
                }
            }

            return returninfo;
        }

        /// <summary>
        /// Same two-step lookup as GetCustomMethods, but for GroupKey values containing
        /// CHEMOMETRICMETHOD; the results use the same CustomMethodDetails type.
        /// </summary>
        public List<CustomMethodDetails> GetChemometricMethods()
        {
            if (_db == null)
                return null;

            List<CustomMethodDetails> returninfo = new List<CustomMethodDetails>();

            //find _id from Groups table
            lock (_db)
            {
                string sql = "SELECT * FROM Groups WHERE GroupKey LIKE '%CHEMOMETRICMETHOD%'";
                IEnumerable<GroupsTableRow> table = _db.Query<GroupsTableRow>(sql);

                foreach (GroupsTableRow infoin in table)
                {
                    CustomMethodDetails detail = new CustomMethodDetails();

                    detail.GroupId = infoin.GroupId;
                    detail.MethodType = infoin.GroupKey;
                    detail.MethodDetails = infoin.ItemSpecificData;

                    sql = "SELECT * FROM GroupData WHERE _id=?";
                    IEnumerable<GroupDataTableRow> methoddata = _db.Query<GroupDataTableRow>(sql, infoin.GroupDataId.ToString());

                    if (methoddata != null && methoddata.Any())
                    {
                        detail.SerializedParametersInfo = methoddata.First().BlobData;
                    }

                    returninfo.Add(detail);
                }
            }

            return returninfo;
        }

        /// <summary>
        /// Same pattern for keys containing KINETICS, filling KineticsMethodDetails instead.
        /// </summary>
        public List<KineticsMethodDetails> GetKineticsMethods()
        {
            if (_db == null)
                return null;

            List<KineticsMethodDetails> returninfo = new List<KineticsMethodDetails>();

            lock (_db)
            {
                string sql = "SELECT * FROM Groups WHERE GroupKey LIKE '%KINETICS%'";
                IEnumerable<GroupsTableRow> table = _db.Query<GroupsTableRow>(sql);

                foreach (GroupsTableRow infoin in table)
                {
                    KineticsMethodDetails detail = new KineticsMethodDetails();

                    detail.GroupId = infoin.GroupId;
                    detail.MethodType = infoin.GroupKey;
                    detail.MethodDetails = infoin.ItemSpecificData;

                    sql = "SELECT * FROM GroupData WHERE _id=?";
                    IEnumerable<GroupDataTableRow> methoddata = _db.Query<GroupDataTableRow>(sql, infoin.GroupDataId.ToString());
                    if (methoddata != null && methoddata.Any())
                    {
                        detail.SerializedParametersInfo = methoddata.First().BlobData;
                    }

                    returninfo.Add(detail);
                }
            }

            return returninfo;
        }

        /// <summary>
        /// Builds the same summaries as Read(), but keeps only the first limitin experiments: for
        /// example, 20 appends "LIMIT 20", and SQLite treats a negative LIMIT as no limit. args are
        /// passed along as bind values for the query.
        /// </summary>
        public List<ExperimentDetails> Read(int limitin, params object[] args)
        {
            if (_db == null)
                return null;

            List<ExperimentDetails> returninfo = new List<ExperimentDetails>();
            lock (_db)
            {
                IEnumerable<MeasurementTableRow> table = _db.Query<MeasurementTableRow>("SELECT * FROM Measurement WHERE MeasurementType='Sample' GROUP BY ExperimentId ORDER BY DateTime DESC LIMIT " + limitin.ToString(), args);
                foreach (MeasurementTableRow infoin in table)
                {
                    ExperimentDetails detail = new ExperimentDetails()
                    {
                        ExperimentId = infoin.ExperimentId
                    };

                    detail.ExperimentName = infoin.ExperimentName;
                    detail.SerialNumber = infoin.BenchSerialNumber;

                    //split the ^ delimited application-type and major-type field here
                    if (infoin.AppType != null && infoin.AppType.Contains("^"))
                    {
                        string[] temparray = infoin.AppType.Split('^');
                        detail.ApplicationType = temparray[1];
                        detail.ApplicationMajorType = temparray[0];
                    }
                    else
                    {
                        detail.ApplicationType = infoin.AppType;
                    }

                    detail.MeasurementCount = _db.ExecuteScalar<int>("SELECT COUNT(*) FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId=?", detail.ExperimentId.ToString());

                    long firsttime = _db.ExecuteScalar<long>("SELECT MIN(DateTime) FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId=?", detail.ExperimentId.ToString());
                    long lasttime = _db.ExecuteScalar<long>("SELECT MAX(DateTime) FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId=?", detail.ExperimentId.ToString());
                    detail.FirstMeasurementTime = new DateTime(firsttime);
                    detail.LastMeasurementTime = new DateTime(lasttime);

                    string tags = _db.ExecuteScalar<string>("SELECT group_concat(Tags,'|') FROM Measurement JOIN Tags WHERE Tags.measurementId=Measurement._id AND ExperimentId=?", detail.ExperimentId.ToString());

                    if (!string.IsNullOrEmpty(tags))
                    {
                        detail.Tags = new List<string>(tags.Split('|'));
                        detail.Tags = detail.Tags.Distinct().ToList();
                        detail.Tags = TagUtilities.RemoveEmptyTags(detail.Tags);
                    }

                    returninfo.Add(detail);
                }
            }
            return returninfo;
        }

        /// <summary>
        /// sqlExpression runs as given and must contain "count" in any letter case, as in "SELECT
        /// COUNT(*) FROM Measurement"; a null string throws NullReferenceException from ToLower.
        /// </summary>
        public int GetCount(string sqlExpression)
        {
            if (!sqlExpression.ToLower().Contains("count"))
                throw new ArgumentException("SQL string must contain COUNT command");

            int count = 0;
            lock (_db)
            {
                // ExecuteScalar<int> reads the first column of the first result row, so the
                // expression should put the count there.
                count = _db.ExecuteScalar<int>(sqlExpression);
            }

            return count;
        }

        /// <summary>
        /// Runs caller SQL that must return Measurement rows, one per experiment, and summarizes
        /// each row as Read() does, also filling gaps in name and serial. The "GROUP BY" check is
        /// case-sensitive, so a query written with "group by" is rejected with
        /// InvalidOperationException.
        /// </summary>
        public List<ExperimentDetails> Search(string sqlExpression, params object[] args)
        {
            if (sqlExpression == null)
                throw new ArgumentNullException("sqlExpression");

            if (args == null)
                throw new ArgumentNullException("args");

            if (_db == null)
                return null;

            if (!sqlExpression.Contains("GROUP BY"))
            {
                throw new InvalidOperationException("Search requires SQL query to group by experiment Id!");
            }

            List<ExperimentDetails> returninfo = new List<ExperimentDetails>();

            lock (_db)
            {
                // Only the Query call is timed; the per-experiment queries below are not counted
                // in timing.
                System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                watch.Start();
                IEnumerable<MeasurementTableRow> table = _db.Query<MeasurementTableRow>(sqlExpression, args);
                watch.Stop();
                this.timing = watch.ElapsedMilliseconds;

                foreach (MeasurementTableRow infoin in table)
                {
                    ExperimentDetails detail = new ExperimentDetails()
                    {
                        ExperimentId = infoin.ExperimentId
                    };

                    detail.ExperimentName = infoin.ExperimentName;
                    detail.SerialNumber = infoin.BenchSerialNumber;

                    //fix up any missing info
                    if (string.IsNullOrEmpty(detail.ExperimentName))
                    {
                        // The fallback name is the searchable app type, an underscore, then the
                        // row's ticks shown as a short date and time in the current culture's "g"
                        // format.
                        detail.ExperimentName = infoin.AppTypeSearchable + "_" + new DateTime(infoin.DateTime).ToString("g");
                    }
                    if (string.IsNullOrEmpty(detail.SerialNumber))
                        detail.SerialNumber = "Unknown";


                    //split the ^ delimited application-type and major-type field here
                    if (infoin.AppType != null && infoin.AppType.Contains("^"))
                    {
                        string[] temparray = infoin.AppType.Split('^');
                        detail.ApplicationType = temparray[1];
                        detail.ApplicationMajorType = temparray[0];
                    }
                    else
                    {
                        detail.ApplicationType = infoin.AppType;
                    }

                    // The count still covers only Sample rows, but the time range below also
                    // includes Standard rows, so the first and last times may come from
                    // measurements not counted here.
                    detail.MeasurementCount = _db.ExecuteScalar<int>("SELECT COUNT(*) FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId=?", detail.ExperimentId.ToString());

                    long firsttime = _db.ExecuteScalar<long>("SELECT MIN(DateTime) FROM Measurement WHERE (MeasurementType='Sample' OR MeasurementType='Standard') AND ExperimentId=?", detail.ExperimentId.ToString());
                    long lasttime = _db.ExecuteScalar<long>("SELECT MAX(DateTime) FROM Measurement WHERE (MeasurementType='Sample' OR MeasurementType='Standard') AND ExperimentId=?", detail.ExperimentId.ToString());
                    detail.FirstMeasurementTime = new DateTime(firsttime);
                    detail.LastMeasurementTime = new DateTime(lasttime);

                    string tags = _db.ExecuteScalar<string>("SELECT group_concat(Tags,'|') FROM Measurement JOIN Tags WHERE Tags.measurementId=Measurement._id AND ExperimentId=?", detail.ExperimentId.ToString());

                    if (!string.IsNullOrEmpty(tags))
                    {
                        detail.Tags = new List<string>(tags.Split('|'));
                        detail.Tags = detail.Tags.Distinct().ToList();
                        detail.Tags = TagUtilities.RemoveEmptyTags(detail.Tags);
                    }

                    returninfo.Add(detail);
                }
            }

            return returninfo;
        }
    }
}
