namespace Allevik.Platform.Application;
/// <summary>
/// Which counterparty account codes the user may see: all when codes is null, else only those.
/// </summary>
internal sealed class CustomerAccess(IReadOnlySet<string>? codes)
{
    /// <summary>
    /// A row with no account code is bound to no customer and is always shown.
    /// </summary>
    internal bool Allows(string? accountCode) => codes is null || string.IsNullOrEmpty(accountCode) || codes.Contains(accountCode);
}
