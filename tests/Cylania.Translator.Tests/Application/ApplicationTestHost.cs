using System.Collections.Concurrent;
using System.Globalization;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Composition;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.Contracts.Languages;
using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Contracts.Translation;
using Cylania.Translator.Application.Delivery;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Domain.Account;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cylania.Translator.Tests.Application;

/// <summary>The one wait of the tests (imported everywhere by the project file): polls for up to 10 s, then asserts.</summary>
internal static class Polling
{
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>
/// Composes the Application layer as the program does (AddApplicationServices) over in-memory
/// doubles of the contracts that outer layers implement.
/// </summary>
internal sealed class ApplicationTestHost
{
    public FakeTranslationProvider Provider { get; } = new();
    public MemoryHistory History { get; } = new();
    public FakeAccountService Account { get; } = new();
    public FakeLicenseService License { get; } = new();
    public FakeModelServices Models { get; } = new();
    public FakeFirstLaunch FirstLaunch { get; } = new();
    public TempFileSystem FileSystem { get; } = new();
    public IServiceProvider Services { get; }

    public ApplicationTestHost(IDeliveryProfile? profile = null, Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddSingleton<ILocalizationService, KeyLocalization>();
        services.AddSingleton<IKeyValueStore, MemoryKeyValueStore>();
        services.AddSingleton<ITranslationProvider>(Provider);
        services.AddSingleton<IHistoryRepository>(History);
        services.AddSingleton<IAccountService>(Account);
        services.AddSingleton<ILicenseService>(License);
        services.AddSingleton<IOfflineModelCatalogService>(Models);
        services.AddSingleton<IOfflineModelPackageInstaller>(Models);
        services.AddSingleton<IFirstLaunchService>(FirstLaunch);
        services.AddSingleton<IFileSystemService>(FileSystem);
        services.AddSingleton<IFileTranslationHistoryRepository, MemoryFileHistory>();
        services.AddSingleton<IDocumentTranslationProvider, CopyDocumentProvider>();
        services.AddSingleton<ILanguageRepository, FakeLanguages>();
        services.AddSingleton<ISpeechService, UnsupportedPlatform>();
        services.AddSingleton<ISttService, UnsupportedPlatform>();
        services.AddSingleton<IOcrService, UnsupportedPlatform>();
        services.AddApplicationServices(profile ?? DeliveryProfile.Website);
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static LanguagePair Pair(string from, string to) =>
        new(new Language(from, from, from), new Language(to, to, to));

    public static UserProfile Subscriber() =>
        new(7, "pro@example.test", "pro", "P", "R", HasActiveSubscription: true, SubscriptionVerifiedAtUtc: DateTimeOffset.UtcNow);

    public static UserProfile FreeUser() => new(8, "free@example.test", "free", "F", "U");
}

internal sealed class KeyLocalization : ILocalizationService
{
    public CultureInfo CurrentCulture => CultureInfo.InvariantCulture;
    public IReadOnlyList<CultureInfo> SupportedCultures => [CultureInfo.InvariantCulture];
    public string Get(string key) => key;
    public string Format(string key, params object[] args) => $"{key}:{string.Join(",", args)}";
    public string? GetLanguageDisplayName(string code) => code;
    public void SetCulture(string cultureCode) { }
    public event EventHandler<CultureInfo>? CultureChanged { add { } remove { } }
}

internal sealed class MemoryKeyValueStore : IKeyValueStore
{
    private readonly ConcurrentDictionary<string, string> _values = new();
    public Task<string?> GetAsync(string key, CancellationToken ct = default) => Task.FromResult(_values.GetValueOrDefault(key));
    public Task SetAsync(string key, string value, CancellationToken ct = default) { _values[key] = value; return Task.CompletedTask; }
}

/// <summary>Upper-cases the text; can be told to fail.</summary>
internal sealed class FakeTranslationProvider : ITranslationProvider
{
    public CapabilityProviderKind ProviderKind { get; set; } = CapabilityProviderKind.CloudApi;
    public List<TranslationRequest> Requests { get; } = [];
    public Exception? Failure { get; set; }

    public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct)
    {
        Requests.Add(request);
        if (Failure is not null) throw Failure;
        return Task.FromResult(new TranslationResult(request.Text.ToUpperInvariant(), ProviderKind, TimeSpan.FromMilliseconds(1)));
    }
}

internal sealed class MemoryHistory : IHistoryRepository
{
    public List<TranslationHistoryEntry> Entries { get; } = [];
    public Task SaveAsync(TranslationHistoryEntry entry, CancellationToken ct = default) { Entries.Add(entry); return Task.CompletedTask; }
    public Task<IReadOnlyList<TranslationHistoryEntry>> GetRecentAsync(int count, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<TranslationHistoryEntry>>(Enumerable.Reverse(Entries).Take(count).ToList());
    public Task DeleteAsync(Guid id, CancellationToken ct = default) { Entries.RemoveAll(e => e.Id == id); return Task.CompletedTask; }
}

internal sealed class MemoryFileHistory : IFileTranslationHistoryRepository
{
    private readonly List<FileTranslationHistoryEntry> _entries = [];
    public Task SaveAsync(FileTranslationHistoryEntry entry, CancellationToken ct = default) { _entries.Add(entry); return Task.CompletedTask; }
    public Task<IReadOnlyList<FileTranslationHistoryEntry>> GetRecentAsync(int count, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<FileTranslationHistoryEntry>>(_entries.Take(count).ToList());
    public Task DeleteAsync(Guid id, CancellationToken ct = default) { _entries.RemoveAll(e => e.Id == id); return Task.CompletedTask; }
}

internal sealed class FakeAccountService : IAccountService
{
    public UserProfile? Profile { get; set; }
    public Task<Result<UserProfile>> LoginAsync(string email, string password, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<Result<UserProfile>> RegisterAsync(string email, string password, string username = "", CancellationToken ct = default) => throw new NotSupportedException();
    public Task LogoutAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task<Result> ForgotPasswordAsync(string email, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<UserProfile?> RefreshProfileAsync(CancellationToken ct = default) => Task.FromResult(Profile);
}

internal sealed class FakeLicenseService : ILicenseService
{
    public NativeLicense Current { get; private set; } = NativeLicense.Empty;
    public event EventHandler? Changed;
    public List<string> Calls { get; } = [];
    public string GetHardwareId() => "HW-TEST";

    public Task SetLicenseAsync(string key, string password, CancellationToken ct = default)
    {
        Calls.Add($"set:{key}");
        Current = new NativeLicense(key, password, false);
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        Calls.Add("clear");
        Current = NativeLicense.Empty;
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

/// <summary>Catalog of installed pairs and an installer that waits on a gate or fails.</summary>
internal sealed class FakeModelServices : IOfflineModelCatalogService, IOfflineModelPackageInstaller
{
    public List<string> InstalledPairs { get; } = [];
    public List<string> Installed { get; } = [];
    public TaskCompletionSource Gate { get; set; } = CompletedGate();
    public Exception? Failure { get; set; }

    public Task<OfflineModelCatalogSnapshot> GetCatalogAsync(CancellationToken ct = default) =>
        Task.FromResult(new OfflineModelCatalogSnapshot("/models", [], InstalledPairs.ToList()));

    public async Task InstallAsync(OfflineModelPackage package, IProgress<BackgroundJobProgress>? progress, CancellationToken ct = default)
    {
        progress?.Report(new BackgroundJobProgress(40));
        await Gate.Task.WaitAsync(ct);
        if (Failure is not null) throw Failure;
        Installed.Add(package.Id);
    }

    private static TaskCompletionSource CompletedGate()
    {
        var tcs = new TaskCompletionSource();
        tcs.SetResult();
        return tcs;
    }
}

internal sealed class FakeFirstLaunch : IFirstLaunchService
{
    public bool IsFirstLaunch { get; set; } = true;
    public void MarkCompleted() => IsFirstLaunch = false;
}

/// <summary>File system over a private temp folder.</summary>
internal sealed class TempFileSystem : IFileSystemService
{
    public string Root { get; } = Directory.CreateTempSubdirectory("cylania-tests-").FullName;
    public string DownloadsDirectory => Path.Combine(Root, "Downloads");
    public string TempDirectory => Path.Combine(Root, "tmp");
    public bool FileExists(string path) => File.Exists(path);
    public Task MoveFileAsync(string sourcePath, string destinationPath, bool overwrite = false) { File.Move(sourcePath, destinationPath, overwrite); return Task.CompletedTask; }
    public void DeleteFile(string path) => File.Delete(path);
}

internal sealed class CopyDocumentProvider : IDocumentTranslationProvider
{
    public IReadOnlyList<string> GetSupportedDocumentFormats() => [".txt"];

    public Task<FileTranslationResult> TranslateAsync(FileTranslationRequest request, IProgress<int>? progress, CancellationToken ct)
    {
        File.Copy(request.FilePath, request.OutputFilePath!, overwrite: true);
        return Task.FromResult(new FileTranslationResult { OutputFilePath = request.OutputFilePath!, UsedProviderKind = CapabilityProviderKind.CloudApi, Duration = TimeSpan.Zero });
    }
}

internal sealed class FakeLanguages : ILanguageRepository
{
    public Task<IReadOnlyList<Language>> GetLanguagesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<Language>>([new("en", "English", "English"), new("de", "German", "Deutsch"), new("fr", "French", "Français")]);
}

internal sealed class UnsupportedPlatform : IServerSpeechService, IServerSttService, IOcrService
{
    public bool IsSupported => false;
    public Task<bool> IsLanguageSupportedAsync(string langCode, CancellationToken ct = default) => Task.FromResult(false);
    public Task SpeakAsync(string text, string? languageCode, double rate, CancellationToken ct = default) => throw new NotSupportedException();
    public void Stop() { }
    public Task<string> RecognizeAsync(string? languageHint = null, Action<string>? onPartialResult = null, CancellationToken ct = default) => throw new NotSupportedException();
    public void EnsureLanguageAvailable(string languageTag) => throw new NotSupportedException();
    public Task<string> RecognizeRegionAsync(ScreenRegion region, string languageTag, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> RecognizeImageFileAsync(string filePath, string languageTag, CancellationToken ct = default) => throw new NotSupportedException();
}
