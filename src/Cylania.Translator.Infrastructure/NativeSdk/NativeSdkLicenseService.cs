using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.NativeSdk;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.NativeSdk;

/// <summary>
/// Keeps the native SDK licence in the key/value store and hands it to <see cref="NativeSdkOptions"/>, which the
/// SDK reads whenever it loads a model; cached models are dropped on each change so the next one uses it.
/// </summary>
internal sealed class NativeSdkLicenseService : ILicenseService
{
    /// <summary>
    /// The constructor reads these same keys back at startup, so renaming one loses a stored
    /// licence.
    /// </summary>
    private const string KeyKey = "native_license_key";
    private const string PasswordKey = "native_license_password";
    private const string UseHardwareIdKey = "native_license_use_hardware_id";

    private readonly IKeyValueStore _store;
    private readonly NativeSdkOptions _options;
    private readonly Lazy<INativeSdkTranslator> _client;
    private readonly ILogger<NativeSdkLicenseService> _logger;

    public NativeSdkLicenseService(
        IKeyValueStore store,
        NativeSdkOptions options,
        Lazy<INativeSdkTranslator> client,
        ILogger<NativeSdkLicenseService> logger)
    {
        _store = store;
        _options = options;
        _client = client;
        _logger = logger;

        // Read synchronously once: the local SQLite store answers at once, and Current is a plain property.
        var key = store.GetAsync(KeyKey).GetAwaiter().GetResult();
        // Without a stored key, the password and flag are not read and Current is Empty.
        Current = string.IsNullOrEmpty(key)
            ? NativeLicense.Empty
            : new NativeLicense(
                key,
                store.GetAsync(PasswordKey).GetAwaiter().GetResult() ?? string.Empty,
                store.GetAsync(UseHardwareIdKey).GetAwaiter().GetResult() == bool.TrueString);
        // The options carry the licence before anything can load a model.
        ApplyToOptions();
    }

    public NativeLicense Current { get; private set; }

    public event EventHandler? Changed;

    public string GetHardwareId() => _client.Value.GetHardwareId();

    /// <summary>Keys are issued for the hardware id the licence screens show, so they are used with it.</summary>
    public Task SetLicenseAsync(string key, string password, CancellationToken ct = default)
        => SaveAsync(new NativeLicense(key, password, UseHardwareId: true), ct);

    public Task ClearAsync(CancellationToken ct = default) => SaveAsync(NativeLicense.Empty, ct);

    /// <summary>
    /// The order is persist, then update Current and the options, then drop cached models, then
    /// raise Changed. Handlers therefore see the new licence, and the next model load uses it. If a
    /// store write throws, Current is unchanged, but earlier keys may already be written.
    /// </summary>
    private async Task SaveAsync(NativeLicense license, CancellationToken ct)
    {
        await _store.SetAsync(KeyKey, license.Key, ct);
        await _store.SetAsync(PasswordKey, license.Password, ct);
        await _store.SetAsync(UseHardwareIdKey, license.UseHardwareId.ToString(), ct);
        Current = license;
        ApplyToOptions();
        try
        {
            // Value creates the translator on first use. Any exception here is logged and
            // swallowed, so Changed is still raised.
            _client.Value.ClearModelCache();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Native SDK not loaded; no cached model to drop.");
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyToOptions()
    {
        _options.LicenseKey = Current.Key;
        _options.LicensePassword = Current.Password;
        _options.UseHardwareId = Current.UseHardwareId;
    }
}
