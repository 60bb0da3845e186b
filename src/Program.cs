/*
 * Reads the daily cash-flow detail of one company for a date range and prints it to standard
 * output as indented JSON, returning exit code 0. Bad arguments print a usage line and return 1,
 * and so does a DealerInvoiceWarningException, whose key, status and message go to standard error.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.Data.SqlClient;

// dotnet run --project src -- COMPANY FROM TO [ACCOUNTCODE...], with the connection string in PLATFORM_DB.
if (args.Length < 3 || !TryDate(args[1], out var from) || !TryDate(args[2], out var to))
{
    Console.Error.WriteLine("usage: Allevik.Platform.Server COMPANY FROM TO [ACCOUNTCODE...]  (dates yyyy-MM-dd; connection string in PLATFORM_DB)");
    return 1;
}
try
{
    await using var connection = new SqlConnection(Environment.GetEnvironmentVariable("PLATFORM_DB"));
    await connection.OpenAsync();
    var access = new CustomerAccess(args.Length > 3 ? args[3..].ToHashSet() : null);
    var result = await DailyCashFlowDetailReader.Read(connection, null, 60, args[0], new DailyCashFlowFilter(from, to), access, CancellationToken.None);
    Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    return 0;
}
catch (DealerInvoiceWarningException e)
{
    Console.Error.WriteLine($"{e.Key} ({e.Status}): {e.Message}");
    return 1;
}

// Only the exact yyyy-MM-dd form passes, so 2026-3-1 or 31.03.2026 is rejected.
static bool TryDate(string s, out DateTime d) => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
