namespace Allevik.Platform.Server;
/// <summary>
/// What the shared detail reader runs and how it shapes the rows: OrderByDue sorts them by due date
/// (the 2nd field), CheckAccess drops those whose account code (the 16th) the access does not allow,
/// Totals adds the sums of Payment and Collection (the 6th and 7th).
/// </summary>
internal sealed record CashFlowDetailRequest(DateTime From, DateTime To, string[] Statements, string[] Fields, bool OrderByDue, bool CheckAccess, bool Totals, object Filter);
