namespace Allevik.Platform.Application;
internal static class DailyCashFlowRules
{
    /// <summary>
    /// The names of the daily detail's 16 fields, in the column order of its statements.
    /// </summary>
    internal static readonly string[] DetailFields =
    [
        "Type", "DueDate", "Counterparty", "Month", "Year", "Payment", "Collection", "Bank", "AccountName",
        "ProjectCode", "ProjectName", "ForeignPayment", "ForeignCollection", "CurrencyCode", "Description", "AccountCode"
    ];
}
