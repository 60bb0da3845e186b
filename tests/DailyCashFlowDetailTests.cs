/*
 * Exercises the cash-flow detail reader end to end over SqlServerStandIn. The schema script is
 * loaded into a fresh server, rows are inserted through SqlClient with positional parameters, and
 * the report is checked through its JSON form. A second test calls the program's entry point with
 * a bad date and checks the usage line and the exit code.
 */
using System.Text.Json;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.Data.SqlClient;
using Stubs.SqlServer;
using Xunit;

namespace Allevik.Platform.Server.Tests;

public class DailyCashFlowDetailTests
{
    [Fact]
    public async Task Lists_what_falls_due_in_the_range_for_the_company_and_the_allowed_customers()
    {
        // Port 0 lets the server pick a free port, which is read back through Port. Encrypt=False
        // matches the server's refusal of encryption.
        using var server = new SqlServerStandIn(0, Path.Combine(AppContext.BaseDirectory, "../../../../src/Schema.sql"));
        await using var connection = new SqlConnection($"Server=127.0.0.1,{server.Port};User ID=test;Password=test;Encrypt=False");
        await connection.OpenAsync();
        DateTime Day(int month, int day) => new(2026, month, day);
        await Insert(connection, "Cariler", 1, "C001", "Birinci Cari");
        await Insert(connection, "Cariler", 2, "C002", "İkinci Cari");
        await Insert(connection, "Dovizturleri", 2, "USD");
        await Insert(connection, "DovizKurlari", 2, Day(1, 1), 30);
        await Insert(connection, "DovizKurlari", 2, Day(2, 1), 32);
        // Cekler and Senetler: company, type (2 ours, 1 a customer's), state, due, debtor, amount, foreign
        // amount, currency, bank, given to, given by, project, description
        await Insert(connection, "Cekler", "A", 2, 0, Day(3, 31), "Bizim çek", 1500, 1500, null, "Ziraat", null, null, null, "son gün");
        await Insert(connection, "Senetler", "A", 1, 0, Day(3, 1), "Senet borçlusu", 700, 700, null, "Kasa", null, 1, null, "ilk gün");
        // This cheque is given by customer 2, C002, which the CustomerAccess below does not allow.
        await Insert(connection, "Cekler", "A", 1, 0, Day(3, 10), "Gizli", 90, 90, null, "X", null, 2, null, "customer not allowed");
        await Insert(connection, "Cekler", "B", 2, 0, Day(3, 10), "Başka şirket", 80, 80, null, "X", null, null, null, "other company");
        await Insert(connection, "Cekler", "A", 2, 0, Day(4, 1), "Sonra", 70, 70, null, "X", null, null, null, "after the range");
        await Insert(connection, "DigerOdemeVeAlacaklar", "A", "Kira", Day(3, 15), 0, 250, "kira alacağı");
        await Insert(connection, "Kredi", 9, "K9", "Dolar kredisi", 2);
        // Loan 9 is in currency 2 (USD). The instalment is 100 minus 40, which gives a foreign
        // payment of 60. At the rate of 32 from 1 February, not 30 from 1 January, that is 1920.
        await Insert(connection, "KrediOdemePlani", "A", 9, Day(3, 15), 100, 40, "taksit");

        var result = await DailyCashFlowDetailReader.Read(connection, null, 60, "A", new DailyCashFlowFilter(Day(3, 1), Day(3, 31)), new CustomerAccess(new HashSet<string> { "C001" }), CancellationToken.None);

        var json = JsonDocument.Parse(JsonSerializer.Serialize(result)).RootElement;
        var rows = json.GetProperty("Rows").EnumerateArray().ToList();
        // by due date; the two due on 15 March keep the order of their statements
        Assert.Equal(["Müşteri Senetleri", "Kira", "Ödenecek Kredi Taksitleri", "Borç Çekleri"], rows.Select(r => r.GetProperty("Type").GetString()));
        Assert.Equal(DailyCashFlowRules.DetailFields, rows[0].EnumerateObject().Select(p => p.Name));
        Assert.Equal("2026-03-01T00:00:00", rows[0].GetProperty("DueDate").GetString());
        Assert.Equal("03-Mart", rows[0].GetProperty("Month").GetString());
        Assert.Equal("Senet borçlusu", rows[0].GetProperty("Counterparty").GetString());
        Assert.Equal("C001", rows[0].GetProperty("AccountCode").GetString());
        Assert.Equal(700, rows[0].GetProperty("Collection").GetDecimal());
        Assert.Equal(250, rows[1].GetProperty("Collection").GetDecimal());
        Assert.Equal((100 - 40) * 32, rows[2].GetProperty("Payment").GetDecimal());
        Assert.Equal(60, rows[2].GetProperty("ForeignPayment").GetDecimal());
        Assert.Equal("USD", rows[2].GetProperty("CurrencyCode").GetString());
        Assert.Equal(JsonValueKind.Null, rows[3].GetProperty("AccountCode").ValueKind);
        // The payment total is the instalment of 1920 plus our cheque of 1500. The cheques that
        // are hidden, belong to the other company or fall after the range add nothing.
        Assert.Equal(1920 + 1500, json.GetProperty("Payment").GetDecimal());
        Assert.Equal(700 + 250, json.GetProperty("Collection").GetDecimal());
    }

    [Fact]
    public void Start_with_an_unreadable_date_prints_its_usage_line_and_exits_with_1()
    {
        var error = new StringWriter();
        Console.SetError(error);
        // The argument list is wrapped as the single string-array argument of the entry point. Its
        // third date fails the exact parse, so the program returns 1 before any connection is
        // opened.
        var exit = typeof(CashFlowDetailReader).Assembly.EntryPoint!.Invoke(null, [new[] { "A", "2026-03-01", "31.03.2026" }]);
        Assert.Equal(1, exit);
        Assert.StartsWith("usage: ", error.ToString());
    }

    static async Task Insert(SqlConnection connection, string table, params object?[] values)
    {
        // Values bind in column order as @p0, @p1 and so on, so each call must give every column
        // of the table in its declared order. A null value is sent as DBNull.
        await using var command = new SqlCommand($"INSERT INTO {table} VALUES ({string.Join(",", values.Select((_, i) => "@p" + i))})", connection);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }
}
