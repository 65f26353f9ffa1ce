/*
 * Runs workload SQL against SQL Server, using connection settings from the unit's configuration,
 * and records commands, records and fields in the unit's statistics. SimulateExecution appends a
 * query on sys.dm_exec_requests, tagged with a fixed marker, to each statement. It then walks
 * every result set: the tagged row feeds server metrics, and other rows are counted, with an
 * optional delay per record, when rows are read. The overloads without a connection open and
 * dispose one per call, while the others use the caller's open connection. Errors inside the
 * execution methods are raised through the group's exception event instead of being thrown;
 * SimulateExecution stays silent about them once the unit's kill token is cancelled.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using BELDARIX.Engine;

namespace BELDARIX.Generator.Library
{
    public class SqlExecutionHelper
    {
        private readonly WorkloadUnit _workloadUnit;
        /// <summary>
        /// Selected as the first column of the metrics row, so SimulateExecution can tell that row
        /// apart from the workload's own results.
        /// </summary>
        private const string PerfMark = "4420D32A-8F09-4773-9411-026B27188043";
        private const string PerfStatement = "\r\n;SELECT '" + PerfMark + "' as Mark, total_elapsed_time, reads, logical_reads, writes, cpu_time FROM sys.dm_exec_requests WHERE session_id = @@SPID";

        internal SqlExecutionHelper(WorkloadUnit workloadUnit)
        {
            _workloadUnit = workloadUnit;
        }

        public SqlConnection GetConnection()
        {
            if (_workloadUnit.Config == null)
            {
                throw new SWGWorkloadException("No configuration has been loaded.");
            }

            var cb = new SqlConnectionStringBuilder
            {
                IntegratedSecurity = _workloadUnit.Config.IntegratedSecurity,

                ApplicationName = _workloadUnit.Config.Application,
                InitialCatalog = _workloadUnit.Config.Database,
                DataSource = _workloadUnit.Config.Server
            };

            // User name and password are set only for SQL authentication; with integrated security
            // the connection uses the process's Windows identity.
            if (!_workloadUnit.Config.IntegratedSecurity)
            {
                cb.UserID = _workloadUnit.Config.UserName;
                cb.Password = _workloadUnit.Config.Password;
            }

            return new SqlConnection(cb.ToString());
        }

        public string ExecuteScalar(SqlConnection connection, string statement)
        {
            string value = string.Empty;

            try
            {
                if (_workloadUnit.Config == null)
                {
                    throw new SWGWorkloadException("No configuration has been loaded.");
                }

                using var command = new SqlCommand(statement, connection);
                // Collapsed draws a fresh timeout per command when a range is configured. Negative
                // values are raised to 0, which SqlCommand treats as no time limit.
                command.CommandTimeout = Math.Max(0, _workloadUnit.Config.CommandTimeout.Collapsed);

                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // Only the first column of the first row is returned; a result with no rows
                    // leaves the empty string.
                    value = reader[0]?.ToString() ?? string.Empty;
                }

                // Counted only when execution gets here without throwing.
                _workloadUnit.Statistics.AddCommand();
            }
            catch (Exception ex)
            {
                // Errors, including a missing configuration, become events, and the method returns
                // the value read so far, normally empty.
                _workloadUnit.WorkloadSet.InvokeExceptionEvent(new SWGWorkloadException(ex.Message)
                {
                    Statement = statement,
                    FileName = _workloadUnit.FileName
                });
            }

            return value;
        }

        public bool SimulateExecutionRead(string statement)
        {
            return SimulateExecution(statement, true);
        }

        public bool SimulateExecutionRead(SqlConnection connection, string statement)
        {
            return SimulateExecution(connection, statement, true);
        }

        public bool SimulateNonQuery(string statement)
        {
            return SimulateExecution(statement, false);
        }

        public bool SimulateNonQuery(SqlConnection connection, string statement)
        {
            return SimulateExecution(connection, statement, false);
        }

        /// <summary>
        /// Opens its own connection, which is disposed when the call returns, including when a kill
        /// ends the record delay early.
        /// </summary>
        private bool SimulateExecution(string statement, bool readRows)
        {
            using var connection = GetConnection();
            connection.Open();

            return SimulateExecution(connection, statement, readRows);
        }

        private bool SimulateExecution(SqlConnection connection, string statement, bool readRows)
        {
            // Kept so that error reports show the workload statement without the appended metrics
            // query.
            string rawStatement = statement;

            statement += PerfStatement;

            try
            {
                if (_workloadUnit.Config == null)
                {
                    throw new SWGWorkloadException("No configuration has been loaded.");
                }

                using var command = new SqlCommand(statement, connection);
                command.CommandTimeout = Math.Max(0, _workloadUnit.Config.CommandTimeout.Collapsed);

                // A kill request cancels the running command from the token's callback, and any
                // exception thrown by Cancel there is swallowed. Disposing the registration when
                // the method exits stops further callbacks.
                using var killRegistration = _workloadUnit.KillToken.Register(() =>
                {
                    try
                    {
                        command.Cancel();
                    }
                    catch
                    {
                    }
                });

                using var reader = command.ExecuteReader();
                do
                {
                    // A result set is treated as possible metrics only when it has six columns
                    // with a string column named Mark first. The marker value is still checked per
                    // row, so a workload result of the same shape is counted as ordinary rows.
                    bool readSqlPerfMeasurements = reader.FieldCount == 6 && reader.GetName(0) == "Mark" && reader.GetFieldType(0) == typeof(string);

                    while (reader.Read())
                    {
                        if (readSqlPerfMeasurements && reader.GetString(0) == PerfMark)
                        {
                            _workloadUnit.Statistics.AddServerMetrics(
                                Convert.ToDouble(reader["total_elapsed_time"]),
                                Convert.ToDouble(reader["reads"]),
                                Convert.ToDouble(reader["logical_reads"]),
                                Convert.ToDouble(reader["writes"]),
                                Convert.ToDouble(reader["cpu_time"])
                            );
                        }
                        else if (readRows)
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string value = reader[i]?.ToString() ?? string.Empty;

                                SHA1.HashData(Encoding.UTF8.GetBytes(value));
                            }

                            //Tell the statistics engine that we read a record.
                            _workloadUnit.Statistics.AddRecord(reader.FieldCount);

                            // Each read of Collapsed picks a new delay when a range is configured,
                            // so delays vary from record to record.
                            int recordDelay = _workloadUnit.Config.RecordDelay.Collapsed;

                            if (recordDelay > 0)
                            {
                                //The SQL statement was cancelled in another thread.
                                if (!_workloadUnit.Sleep(recordDelay, _workloadUnit.KillToken))
                                {
                                    // A false return from Sleep is treated as a kill: the command
                                    // is cancelled, and the method returns true without counting
                                    // the command.
                                    command.Cancel();
                                    return true;
                                }
                            }
                        }
                    }
                } while (reader.NextResult());

                // Counted once per statement, after every result set has been read.
                _workloadUnit.Statistics.AddCommand();

                return true;
            }
            catch (Exception ex)
            {
                //Exceptions should only happen if an explicit cancel has been request.
                if (!_workloadUnit.KillToken.IsCancellationRequested)
                {
                    // Errors that arrive after a kill request are not reported.
                    _workloadUnit.WorkloadSet.InvokeExceptionEvent(new SWGWorkloadException(ex.Message)
                    {
                        Statement = rawStatement,
                        FileName = _workloadUnit.FileName
                    });
                }

                // False means an exception was caught, including one caused by a kill-token
                // cancel.
                return false;
            }
        }
    }
}
