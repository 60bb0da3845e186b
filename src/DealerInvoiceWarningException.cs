/*
 * Bundles a warning key and integer status with the exception message, all fixed at construction.
 */
namespace Allevik.Platform.Server;

/// <summary>
///  انری برای پایان دستور و بازگشت اطلاعات هشدار به واسط کاربری می باشد
/// </summary>

internal sealed class DealerInvoiceWarningException:Exception
{
    /// <summary>
    /// Key and status are stored unchecked, so a null key or any integer is kept as given.
    /// </summary>
    internal DealerInvoiceWarningException(string key, int status, string message) : base(message)
    {
        Key = key;
        Status = status;
    }

    internal string Key { get; }

    internal int Status { get; }
}
