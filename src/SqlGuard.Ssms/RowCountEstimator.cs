/*
 * Reads a table's approximate row count from SQL Server partition statistics, using a short
 * connection under the current Windows identity. Empty arguments, cancellation, timeouts and
 * errors all give null, and only unexpected errors are logged.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace SqlGuard.Ssms
{
    /// <summary>
    /// Estimates a table's row count from DMV stats (SUM(row_count) from sys.dm_db_partition_stats)
    /// without touching the data. Returns null on any failure (missing table, denied permission,
    /// timeout) and never throws.
    /// </summary>
    internal static class RowCountEstimator
    {
        /// <summary>
        /// Used as both the connect timeout and the command timeout.
        /// </summary>
        private const int TimeoutSeconds = 2;
        /// <summary>
        /// Caps the whole open-plus-query through the token, whatever the per-step timeouts allow.
        /// </summary>
        private const int HardStopSeconds = 5;

        public static async Task<long?> TryEstimateRowCountAsync(string server, string database,
            string table, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database) ||
                string.IsNullOrWhiteSpace(table))
                return null;

            try
            {
                // Linked so that either the caller's token or the five-second cap ends the work.
                using (var hardStop = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    hardStop.CancelAfter(TimeSpan.FromSeconds(HardStopSeconds));

                    var csb = new SqlConnectionStringBuilder
                    {
                        DataSource = server,
                        InitialCatalog = database,
                        IntegratedSecurity = true,
                        ConnectTimeout = TimeoutSeconds,
                        TrustServerCertificate = true,
                    };
                    using (var connection = new SqlConnection(csb.ConnectionString))
                    {
                        await connection.OpenAsync(hardStop.Token).ConfigureAwait(false);
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandTimeout = TimeoutSeconds;
                            // index_id 0 is a heap and 1 a clustered index, so each row is counted
                            // once rather than once per nonclustered index, summed over all
                            // partitions; the cast makes the sum a bigint.
                            command.CommandText =
                                "SELECT SUM(CAST(row_count AS BIGINT)) " +
                                "FROM sys.dm_db_partition_stats " +
                                "WHERE object_id = OBJECT_ID(@table) AND index_id IN (0, 1)";
                            // OBJECT_ID gives NULL for an unknown name, so no rows match and SUM
                            // returns NULL.
                            command.Parameters.AddWithValue("@table", table);
                            var result = await command.ExecuteScalarAsync(hardStop.Token).ConfigureAwait(false);
                            // A bigint arrives as a boxed long and becomes the count; DBNull fails
                            // the `as` test and gives null.
                            return result as long?;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception ex)
            {
                DiagLog.WriteEx("RowCountEstimator.TryEstimateRowCountAsync", ex);
                return null;
            }
        }
    }
}
