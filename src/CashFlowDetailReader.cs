using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
/// <summary>
/// Runs a cash-flow detail's statements for one company and date range and shapes their rows.
/// </summary>
internal static class CashFlowDetailReader
{
    /// <summary>
    /// Each statement runs as its own command with @TARIHBAS, @TARIHBIT and @company; its columns are
    /// read by position and named by request.Fields.
    /// </summary>
    internal static async Task<object> Read(SqlConnection connection, SqlTransaction? tx, int timeout, string company, CashFlowDetailRequest request, CustomerAccess access, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var sql in request.Statements)
        {
            await using var cmd = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
            cmd.Parameters.AddWithValue("@TARIHBAS", request.From);
            cmd.Parameters.AddWithValue("@TARIHBIT", request.To);
            cmd.Parameters.AddWithValue("@company", company);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>();
                for (var i = 0; i < request.Fields.Length; i++) row[request.Fields[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        }
        IEnumerable<Dictionary<string, object?>> shown = rows;
        if (request.CheckAccess) shown = shown.Where(x => access.Allows(Convert.ToString(x[request.Fields[15]])));
        // OrderBy is stable, so rows due on the same date keep the order of their statements.
        if (request.OrderByDue) shown = shown.OrderBy(x => x[request.Fields[1]] as DateTime?);
        var list = shown.ToList();
        if (!request.Totals) return new { request.Filter, Rows = list };
        return new { request.Filter, Rows = list, Payment = list.Sum(x => Convert.ToDecimal(x[request.Fields[5]] ?? 0)), Collection = list.Sum(x => Convert.ToDecimal(x[request.Fields[6]] ?? 0)) };
    }
}
