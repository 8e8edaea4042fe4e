/*
 * Applies SQL Server change data capture changes from one source table to a destination table as
 * an incremental load. Main reads a job id, source server, user id and encrypted password from the
 * command line, sets up a log file and passes them to SQLCDCDAL. Its constructor reads the job's
 * enabled row from connection_details and builds both connection strings. fn_IncrementalDataLoad
 * then reads the net changes since the LSN last stored in IDLoad. Inserts are bulk-copied straight
 * in, while deletes and updates are applied by primary key through a temporary table on the
 * destination. The new maximum LSN and row counts are recorded in IDLoad, all inside one
 * TransactionScope.
 */
using Crypto;
using LogRoller;
using SQLDBManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace SQLCDCIDLoader
{
    /// <summary>
    /// Entry point run once per load; all work is delegated to SQLCDCDAL.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Expects exactly the four positional arguments read below. They are read before the try
        /// block, so with fewer than four Main throws without writing a log entry.
        /// </summary>
        static void Main(string[] args)
        {
            string SQLJobID = args[0];
            string srcserver = args[1];
            string userid = args[2];
            string epwd = args[3];
            // The log folder sits under Program Files (x86) and is created on first run so
            // LogRoller has a directory to write into.
            if (!System.IO.Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\SQLCDCApp"))
            {
                System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\SQLCDCApp");
            }
            string _logfile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\SQLCDCApp\sqlcdcapp_log.log";
            LogRoller.LogRoller _logroller = new LogRoller.LogRoller(_logfile);
            try
            {
                _logroller.LogMessage("Incremental load initiated by SQLJobID " + SQLJobID);
                // The constructor already connects to the source server and reads the job's
                // settings, so a bad job id or bad credentials fail here and are logged by the
                // catch below.
                SQLCDCDAL _dal = new SQLCDCDAL(SQLJobID, srcserver, userid, epwd, _logfile);
                _dal.fn_IncrementalDataLoad();
            }
            catch (Exception ex)
            {
                // Failures are logged here and not rethrown; exit code 1 tells the job step it failed.
                _logroller.LogException(ex);
                Environment.ExitCode = 1;
            }
        }
    }
    /// <summary>
    /// Holds one job's source and destination settings. The constructor must run first because it
    /// fills the private fields and both connection strings that fn_IncrementalDataLoad reads.
    /// </summary>
    class SQLCDCDAL
    {
        public string SourceConnectionString { get; set; }
        public string DestConnectionString { get; set; }
        public string SQLJobID { get; set; }
        /// <summary>
        /// Read from connection_details. It stays 0 when no enabled row matches the job, since
        /// FirstOrDefault over no rows gives the default.
        /// </summary>
        public int cnid = 0;
        public string srcserver { get; set; }
        public string userid { get; set; }
        /// <summary>
        /// Holds the result of Crypto.Decrypt on the command-line password. It is used only as the
        /// source password, and only when userid is not the special value compared against below.
        /// </summary>
        public string epwd { get; set; }
        private string srctable = "";
        private string desttable = "";
        private string srcdb = "";
        private string destdb = "";
        private string _destserver = "";
        /// <summary>
        /// Created with no path; the constructor sets logpath before anything is logged.
        /// </summary>
        LogRoller.LogRoller _logroller = new LogRoller.LogRoller();
        public SQLCDCDAL(string _sqljobid, string _srcserver, string _userid, string _epwd, string _logfile)
        {
            _logroller.logpath = _logfile;
            this.SQLJobID = _sqljobid;
            srcserver = _srcserver;
            userid = _userid;

            try
            {
                // A null encrypted password leaves epwd null, which concatenates as an empty
                // password in the connection strings.
                if (_epwd != null)
                {
                    epwd = Crypto.Crypto.Decrypt(_epwd, true);
                }
                fn_getconnectionstring();
            }
            catch (Exception ex)
            {
                // Rethrows with the original stack so Main logs the real failure point.
                throw;
            }
        }

        /// <summary>
        /// Doubles apostrophes so a value can sit inside a T-SQL string literal, for example
        /// O'Brien becomes O''Brien. Null passes through as null.
        /// </summary>
        private static string fn_quote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Brackets each dot-separated part and doubles any closing bracket. For example,
        /// dbo.Orders becomes [dbo].[Orders] and a]b becomes [a]]b].
        /// </summary>
        private static string fn_quotename(string name)
        {
            return name == null ? null : "[" + string.Join("].[", name.Split('.').Select(p => p.Replace("]", "]]"))) + "]";
        }

        /// <summary>
        /// Reads the job's settings and builds both connection strings from them.
        /// </summary>
        private void fn_getconnectionstring()
        {
            try
            {
                string _sql = "select cnid,srcserver,destserver,srcdb,destdb,srctable,desttable,userid,password from "
                            + " SQLCDCApp.sqlcdcapp.connection_details where  SQLJobID='" + fn_quote(SQLJobID) + "' and Enabled=1";
                string _connstr = "";
                // When userid equals this exact string, Windows integrated security is used for
                // every connection and all stored credentials are ignored.
                if(userid=="$$@#$$")
                {
                     _connstr = @"Initial Catalog=master;Data Source=" + srcserver + ";Integrated Security=True;";
                }
                else
                {
                     _connstr = @"Initial Catalog=master;Data Source=" + srcserver + ";user id=" + userid + ";password=" + epwd;
                }
                
                QueryExecution _mastercon = new QueryExecution(_connstr);
                DataTable dt = _mastercon.fn_ExecuteTable(_sql);
                // Only the first returned row is used. With no matching enabled row, every string
                // here is null and cnid is 0.
                srcdb = dt.AsEnumerable().Select(s => s.Field<string>("srcdb")).FirstOrDefault();
                srctable = dt.AsEnumerable().Select(s => s.Field<string>("srctable")).FirstOrDefault();
                cnid = dt.AsEnumerable().Select(s => s.Field<int>("cnid")).FirstOrDefault();
                _destserver = dt.AsEnumerable().Select(s => s.Field<string>("destserver")).FirstOrDefault();
                destdb = dt.AsEnumerable().Select(s => s.Field<string>("destdb")).FirstOrDefault();
                desttable = dt.AsEnumerable().Select(s => s.Field<string>("desttable")).FirstOrDefault();
                string suserid = dt.AsEnumerable().Select(s => s.Field<string>("userid")).FirstOrDefault();
                string dpwd = dt.AsEnumerable().Select(s => s.Field<string>("password")).FirstOrDefault();
                // The stored destination password is passed through Crypto.Decrypt only when
                // present. A null or empty value is used as is.
                if (!string.IsNullOrEmpty(dpwd))
                {
                    dpwd = Crypto.Crypto.Decrypt(dpwd, true);
                }
                
                if(userid =="$$@#$$")
                {
                    SourceConnectionString = @"Initial Catalog=" + srcdb + ";Data Source=" + srcserver + ";Integrated Security=True;";
                }
                else
                {
                    // The source login and password come from the command line, while the
                    // destination ones below come from the connection_details row.
                    SourceConnectionString = @"Initial Catalog=" + srcdb + ";Data Source=" + srcserver + ";user id=" + userid + ";password=" + epwd;
                }

                if (userid == "$$@#$$")
                {
                    DestConnectionString = @"Initial Catalog=" + destdb + ";Data Source=" + _destserver + ";Integrated Security=True;";
                }
                else
                {
                    DestConnectionString = @"Initial Catalog=" + destdb + ";Data Source=" + _destserver + ";user id=" + suserid + ";password=" + dpwd;
                }


            }
            catch (Exception ex)
            {

                throw;
            }
        }


        /// <summary>
        /// Runs one incremental pass. Inserts are applied first, then deletes, then updates, and
        /// finally the IDLoad bookkeeping row is written, all inside one TransactionScope.
        /// </summary>
        public void fn_IncrementalDataLoad()
        {
            try
            {

                _logroller.LogMessage(srcserver + "." + srcdb + "." + srctable + " => " + _destserver + "." + destdb + "." + desttable);
                string _idquery = "";
                DataTable dtinsert = new DataTable(), dtdelete = new DataTable(), dtupdate = new DataTable();
                QueryExecution _srccon = new QueryExecution(SourceConnectionString);
                QueryExecution _destcon = new QueryExecution(DestConnectionString);

                // Fetch columns used in source query
                string _srccolumns = "select stuff((select ',cte.'+ name from sys.columns where object_id=object_id('" + fn_quote(fn_quotename(srctable)) + "') order by column_id for xml path('')),1,1,'') ";
                // Returns the source columns in column_id order with a cte. prefix, for example
                // cte.Id,cte.Name,cte.Qty. STUFF removes the leading comma. This list fixes the
                // column names of dtchanges.
                string _srccolumnlist = _srccon.fn_ExecuteScalor(_srccolumns);

                string _captureinstancequery = "Select captureinstance,CONVERT(BINARY(10), srclaststartlsn, 1) from "
                                            + " sqlcdcapp.sqlcdcapp.IDLoad where SQLJobID='" + fn_quote(SQLJobID) + "' order by srclastsyncdate desc";
                // The capture instance comes only from the newest IDLoad row for this job. With
                // none, captureinstance is null and the string concatenations below use an empty
                // string in its place.
                DataTable dt = _srccon.fn_ExecuteTable(_captureinstancequery);
                string captureinstance = dt.AsEnumerable().Select(s => s.Field<string>("captureinstance")).FirstOrDefault();

                // The change table name is derived from srctable, so dbo.Orders reads
                // cdc.[dbo_Orders_CT]. The uppercase hex text returned here is what IDLoad stores
                // as the new mark.
                string maxlsnquery = "Select UPPER(sys.fn_varbintohexstr(MAX(__$start_lsn))) FROM cdc." + fn_quotename(srctable.Replace(".", "_") + "_CT");

                string newmaxlsn = _srccon.fn_ExecuteScalor(maxlsnquery);

                // The lower bound is the last stored LSN for this job and capture instance. If none
                // is stored but changes exist, the capture instance's minimum LSN is used. The net
                // changes are read from the LSN after it, so a change at exactly the stored LSN is
                // neither applied again nor netted with later changes to the same row.
                // ColumnsUpdated lists the captured columns whose bit is set in the update mask.
                _idquery = @" DECLARE @lastMaxLsn BINARY(10), @newmaxlsn  BINARY(10) " +
                          @"SELECT @newmaxlsn = MAX(__$start_lsn) from cdc." + fn_quotename(srctable.Replace(".", "_") + "_CT") + @" " +
                          @" SELECT	top 1 @lastMaxLsn=CONVERT(BINARY(10), srclaststartlsn, 1) " +
                          @"FROM   sqlcdcapp.sqlcdcapp.idload " +
                          @" WHERE  captureinstance = '" + fn_quote(captureinstance) + @"' AND SQLJobID = @SQLJobID " +
                          @"ORDER  BY srclastsyncdate DESC " +
                          @"if(@lastMaxLsn is NULL and @newmaxlsn is not NULL) " +
                          @" begin " +
                          @"set @lastMaxLsn = sys.fn_cdc_get_min_lsn('" + fn_quote(captureinstance) + @"') end " +
                          @" select " + _srccolumnlist +
                          @" , CASE cte.__$Operation When 1 THEN 'DELETE' WHEN  2 THEN 'INSERT' WHEN 3 THEN 'UPDATE BEFORE' " +
                          @"  WHEN 4 THEN 'UPDATE AFTER' END AS Operation " +
                          @" , Stuff((SELECT    ','+CC.column_name FROM      cdc.captured_columns CC INNER JOIN  cdc.change_tables CT ON CC.[object_id] = CT.[object_id] WHERE     capture_instance = '" + fn_quote(captureinstance) + @"'  AND sys.fn_cdc_is_bit_set(CC.column_ordinal, cte.__$update_mask) = 1 FOR XML PATH('')),1,1,'') As ColumnsUpdated " +
                          @" from cdc." + fn_quotename("fn_cdc_get_net_changes_" + srctable.Replace(".", "_")) + @"(CASE WHEN @lastMaxLsn < @newmaxlsn THEN sys.fn_cdc_increment_lsn(@lastMaxLsn) ELSE @lastMaxLsn END,@newmaxlsn ,'all with mask') cte " +
                          @" where cte.__$start_lsn> @lastMaxLsn and cte.__$start_lsn < = @newmaxlsn";

                // The job id is bound as a parameter here; the other values are quoted inline.
                DataTable dtchanges = _srccon.fn_ExecuteTable(_idquery, new SqlParameter("@SQLJobID", SQLJobID));


                // srctable must be in schema.table form and is split at its first dot, so
                // dbo.Orders gives schema dbo and table Orders. Without a dot, Substring(0, -1)
                // throws.
                _idquery = " SELECT column_name FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE "
                         + " WHERE OBJECTPROPERTY(OBJECT_ID(constraint_schema + '.' + constraint_name), 'IsPrimaryKey') = 1"
                         + " AND table_name = '" + fn_quote(srctable.Substring(srctable.IndexOf(".") + 1)) + "'"
                         + " and TABLE_SCHEMA ='" + fn_quote(srctable.Substring(0, srctable.IndexOf("."))) + "'";

                DataTable dtkeycols = _srccon.fn_ExecuteTable(_idquery);


                // Key column names joined with commas, for example Id,Line. The delete and update
                // paths below need at least one key: with none, the join string is empty and
                // Substring(0, -1) throws.
                string primaryKeyCols = string.Join(",", dtkeycols.Rows.OfType<DataRow>().Select(r => r[0]));

                using (TransactionScope scope = new TransactionScope())
                {
                    var ncps = from myRow in dtchanges.AsEnumerable()
                               where myRow.Field<string>("Operation") == "INSERT"
                               select myRow;

                    // Only rows whose Operation is INSERT, DELETE or UPDATE AFTER are applied; any
                    // other value is skipped.
                    if (ncps.Count() > 0)
                    {
                        dtinsert = ncps.AsDataView().ToTable();
                        // Every remaining column, including Operation, is mapped by its own name.
                        // The destination table therefore needs a column for each one, or
                        // WriteToServer fails.
                        dtinsert.Columns.Remove("ColumnsUpdated");
                        using (SqlConnection con = new SqlConnection(DestConnectionString))
                        {
                            con.Open();
                            using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(con))
                            {
                                //Set Destination table name
                                sqlBulkCopy.DestinationTableName = desttable;
                                foreach (var item in dtinsert.Columns)
                                {
                                    sqlBulkCopy.ColumnMappings.Add(item.ToString(), item.ToString());
                                }
                                sqlBulkCopy.WriteToServer(dtinsert);
                            }
                        }
                    }
                    _logroller.LogMessage(dtinsert.Rows.Count.ToString() + " rows inserted in table " + desttable);
                    var ncpsdel = from myRow in dtchanges.AsEnumerable()
                                  where myRow.Field<string>("Operation") == "DELETE"
                                  select myRow;

                    if (ncpsdel.Count() > 0)
                    {
                        // Inserting keys of deleted records in temp table
                        dtdelete = ncpsdel.AsDataView().ToTable(false, primaryKeyCols.Split(','));
                        // The temporary table name uses the part of desttable after its first dot
                        // and is not schema-qualified. For example, dbo.Orders gives
                        // [sqlcdctmp_Orders].
                        string _tmptable = fn_quotename("sqlcdctmp_" + desttable.Substring(desttable.IndexOf(".") + 1));
                        // Drops any table of that name, then creates an empty copy of the
                        // destination's key columns with their types, since WHERE 1=2 selects no
                        // rows.
                        string _tmptablequery = @"IF OBJECT_ID('" + fn_quote(_tmptable) + @"') IS NOT NULL BEGIN DROP TABLE " + _tmptable + @" END "
                                                + " Select " + primaryKeyCols + " into " + _tmptable + " FROM "
                                                + fn_quotename(desttable) + " where 1=2 ";
                        // The temporary table must exist before the bulk copy below writes into
                        // it.
                        _destcon.fn_ExecuteQuery(_tmptablequery);

                        using (SqlConnection con = new SqlConnection(DestConnectionString))
                        {
                            con.Open();

                            using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(con))
                            {
                                //Set Destination table name
                                sqlBulkCopy.DestinationTableName = _tmptable;
                                foreach (var item in dtdelete.Columns)
                                {
                                    sqlBulkCopy.ColumnMappings.Add(item.ToString(), item.ToString());
                                }
                                sqlBulkCopy.WriteToServer(dtdelete);
                            }
                        }

                        // Deleting records in destination table
                        string keyjoinstr = "";
                        foreach (DataRow drow in dtkeycols.Rows)
                        {
                            // Builds an AND-joined key match, for example dt.Id = tmpdt.Id and
                            // dt.Line = tmpdt.Line and. The trailing and is cut at its last
                            // occurrence below.
                            keyjoinstr = keyjoinstr + "dt." + drow[0].ToString() + " = tmpdt." + drow[0] + " and ";
                        }
                        string _deletequery = " Delete dt from " + fn_quotename(desttable) + " dt join " + _tmptable + " tmpdt ON "
                                        + keyjoinstr.Substring(0, keyjoinstr.LastIndexOf("and"));
                        _destcon.fn_ExecuteQuery(_deletequery);

                        // Droping tmptable
                        _destcon.fn_ExecuteQuery(@"IF OBJECT_ID('" + fn_quote(_tmptable) + @"') IS NOT NULL BEGIN DROP TABLE " + _tmptable + @" END ");
                    }
                    _logroller.LogMessage(dtdelete.Rows.Count.ToString() + " rows deleted from table " + desttable);
                    var ncpsupdated = from myRow in dtchanges.AsEnumerable()
                                      where myRow.Field<string>("Operation") == "UPDATE AFTER"
                                      select myRow;

                    // Assigned before the count check so the log line below reports 0 when there
                    // are no updates.
                    dtupdate = ncpsupdated.AsDataView().ToTable();
                    if (ncpsupdated.Count() > 0)
                    {
                        string _tmptable = fn_quotename("sqlcdctmp_" + desttable.Substring(desttable.IndexOf(".") + 1));
                        string colsupdated = "";
                        // The union of every row's updated columns, each named once.
                        foreach (DataRow row in dtupdate.Rows)
                        {
                            // For example, rows listing Name,Qty and Qty,Price give
                            // Name,Qty,Price. Empty or null lists add nothing.
                            colsupdated = string.Join(",", (colsupdated + "," + row["ColumnsUpdated"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct());
                        }

                        // Creates the empty temporary table with the key columns followed by every
                        // updated column, typed like the destination.
                        string _tmptablequery = @"IF OBJECT_ID('" + fn_quote(_tmptable) + @"') IS NOT NULL BEGIN DROP TABLE " + _tmptable + @" END "
                                                + " Select " + primaryKeyCols + "," + colsupdated + " into " + _tmptable + " FROM "
                                                + fn_quotename(desttable) + " where 1=2 ";
                        _destcon.fn_ExecuteQuery(_tmptablequery);

                        // Projects the key columns plus the updated columns. Each name must exist
                        // as a column in dtchanges.
                        dtupdate = ncpsupdated.AsDataView().ToTable(false, (primaryKeyCols + "," + colsupdated).Split(','));

                        using (SqlConnection con = new SqlConnection(DestConnectionString))
                        {
                            con.Open();

                            using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(con))
                            {
                                //Set Destination table name
                                sqlBulkCopy.DestinationTableName = _tmptable;
                                foreach (var item in dtupdate.Columns)
                                {
                                    sqlBulkCopy.ColumnMappings.Add(item.ToString(), item.ToString());
                                }
                                sqlBulkCopy.WriteToServer(dtupdate);
                            }
                        }


                        // Net change rows carry the final value of every captured column. A column
                        // updated in any row is therefore written for all updated rows, using that
                        // row's current value.
                        string[] _columnsupdated = colsupdated.Split(',');
                        string updatestr = "";
                        string final_stmt = " UPDATE dt SET ";
                        foreach (var column_name in _columnsupdated)
                        {
                            // For Name,Qty this gives dt.Name = tmpdt.Name , dt.Qty = tmpdt.Qty ,
                            // and the last comma is cut below.
                            updatestr = updatestr + " dt." + column_name + " =  tmpdt." + column_name + " , ";
                        }
                        string keyjoinstr = "";
                        foreach (DataRow drow in dtkeycols.Rows)
                        {
                            keyjoinstr = keyjoinstr + "dt." + drow[0].ToString() + " = tmpdt." + drow[0] + " and ";
                        }
                        final_stmt = final_stmt + updatestr.Substring(0, updatestr.LastIndexOf(',')) + " FROM " + fn_quotename(desttable) + " dt JOIN " + _tmptable + " tmpdt ON "
                                + keyjoinstr.Substring(0, keyjoinstr.LastIndexOf("and"));

                        // The temporary table is dropped only after the UPDATE has read from it.
                        _destcon.fn_ExecuteQuery(final_stmt);
                        _destcon.fn_ExecuteQuery(@"IF OBJECT_ID('" + fn_quote(_tmptable) + @"') IS NOT NULL BEGIN DROP TABLE " + _tmptable + @" END ");
                       

                    }
                    _logroller.LogMessage(dtupdate.Rows.Count.ToString() + " rows updated in table " + desttable);
                    if (String.IsNullOrEmpty(newmaxlsn))
                    {
                        // DBNull.Value.ToString() is an empty string, so with no LSN the mark is
                        // stored as empty text.
                        newmaxlsn = DBNull.Value.ToString();
                    }
                    // The values are positional: capture instance, LSN text, current time, login
                    // name, job id, then the insert, delete and update counts. The next run reads
                    // this row as its starting LSN.
                    string upidload = "INSERT INTO sqlcdcapp.sqlcdcapp.IDLoad VALUES('" + fn_quote(captureinstance) + "','"
                                    + fn_quote(newmaxlsn) + "', Getdate(),suser_name(),'" + fn_quote(SQLJobID) + "'," + dtinsert.Rows.Count + "," + dtdelete.Rows.Count + "," + dtupdate.Rows.Count + ")";
                    _srccon.fn_ExecuteQuery(upidload);
                    _logroller.LogMessage("Meta tables updated.");
                    // Complete is reached only if every step above succeeded. Disposing the scope
                    // without it rolls back the work enlisted in the transaction.
                    scope.Complete();
                }
                _logroller.LogMessage("Incremental load completed " + srcserver + "." + srcdb + "." + srctable + " => " + _destserver + "." + destdb + "." + desttable);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; exit code 1 tells the job step it failed.
                _logroller.LogException(ex);
                Environment.ExitCode = 1;
            }
        }
    }
}
