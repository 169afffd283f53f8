/*
 * Current native license with a Changed event; set from key and password, or cleared.
 */
namespace Cylania.Translator.Application.Contracts.Licensing;

public interface ILicenseService
{
    NativeLicense Current { get; }

    event EventHandler? Changed;

    string GetHardwareId();

    Task SetLicenseAsync(string key, string password, CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
