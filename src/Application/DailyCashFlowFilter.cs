namespace Allevik.Platform.Application;
/// <summary>
/// The daily cash-flow report's date range; both ends are inside it.
/// </summary>
internal sealed record DailyCashFlowFilter(DateTime From, DateTime To);
