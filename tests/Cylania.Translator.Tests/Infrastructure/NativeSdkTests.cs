/*
 * Exercises the out-of-process native worker, using dictionary.txt model files written into the
 * host's models folder. The first test goes through the registered translator for pivoted text and
 * a .docx. It then builds its own client over a recording factory to show that a killed worker
 * fails one call and is replaced. The second test wraps the translator so that any document call
 * with the aligner throws a crash exception. It checks that the document provider retries the
 * document without the aligner.
 */
using System.IO.Compression;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.NativeSdk;
using Cylania.Translator.NativeSdk;
using Cylania.Translator.NativeSdk.OutOfProcess;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cylania.Translator.Tests.Infrastructure;

public class NativeSdkTests
{
    /// <summary>
    /// Writes models/&lt;pair&gt;/1/dictionary.txt; the dictionaries used here are source=target
    /// lines.
    /// </summary>
    private static void InstallPair(InfrastructureTestHost host, string pair, string dictionary)
        => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(host.Folder, "models", pair, "1")).FullName, "dictionary.txt"), dictionary);

    [Fact]
    public void The_worker_translates_text_pivoting_through_english_and_documents_and_a_crashed_worker_is_replaced()
    {
        using var host = new InfrastructureTestHost();
        InstallPair(host, "en_de", "hello=hallo\nfriend=freund");
        InstallPair(host, "fr_en", "bonjour=hello\nami=friend");
        var docx = Path.Combine(host.Folder, "letter.docx");
        // A minimal .docx, a zip holding only word/document.xml; the &amp; checks that escaped
        // text survives translation.
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document><w:body><w:p><w:r><w:t>Hello &amp; friend</w:t></w:r></w:p></w:body></w:document>");
        var translator = host.Get<INativeSdkTranslator>();

        // The registered translator is the worker client, so each call crosses into a separate
        // process.
        Assert.IsType<NativeSdkWorkerClient>(translator);
        // No fr_de model exists: "Bonjour ami!" goes through fr_en as "hello friend!", then
        // through en_de; the expected result keeps the capital and the punctuation.
        Assert.Equal("Hallo freund!", translator.Translate("fr", "de", "Bonjour ami!"));
        Assert.True(translator.TranslateDocument("en", "de", docx, Path.Combine(host.Folder, "brief.docx")));
        using (var zip = ZipFile.OpenRead(Path.Combine(host.Folder, "brief.docx")))
            Assert.Contains("<w:t>Hallo &amp; freund</w:t>", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());

        // Wrapping the real factory records every process it starts, so the test can kill the
        // first and count restarts.
        var factory = new RecordingFactory(new NativeSdkWorkerProcessFactory(host.Get<NativeSdkOptions>()));
        // A separate client with its own factory, so killing its process leaves the host's
        // translator untouched.
        using var worker = new NativeSdkWorkerClient(host.Get<NativeSdkOptions>(), factory, NullLogger<NativeSdkWorkerClient>.Instance);
        Assert.Equal("hallo", worker.Translate("en", "de", "hello"));
        factory.Started[0].Kill();
        // The call after the kill surfaces the crash rather than silently retrying.
        Assert.Throws<NativeSdkWorkerCrashedException>(() => worker.Translate("en", "de", "hello"));
        // The next call starts a fresh worker, which is the second process in Started.
        Assert.Equal("freund", worker.Translate("en", "de", "friend"));
        Assert.Equal(2, factory.Started.Count);
    }

    [Fact]
    public async Task Offline_documents_are_retried_without_the_aligner_when_the_worker_crashes()
    {
        using var host = new InfrastructureTestHost();
        InstallPair(host, "en_de", "hello=hallo\nfriend=freund");
        var odt = Path.Combine(host.Folder, "memo.odt");
        using (var zip = ZipFile.Open(odt, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            writer.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"><office:body><office:text>hello friend</office:text></office:body></office:document-content>");
        // Passes everything through to the host's worker except document calls with the aligner
        // on.
        var crashing = new CrashesWithAligner(host.Get<INativeSdkTranslator>());
        var provider = new NativeSdkDocumentProvider(new Lazy<INativeSdkTranslator>(crashing), NullLogger<NativeSdkDocumentProvider>.Instance);

        var result = await provider.TranslateAsync(new FileTranslationRequest
        {
            FilePath = odt, OutputFilePath = Path.Combine(host.Folder, "memo (de).odt"),
            Pair = new LanguagePair(new Language("en", "English", "English"), new Language("de", "German", "Deutsch"))
        }, null, CancellationToken.None);

        // Exactly two document calls: the first, with the aligner, throws; the retry, without it,
        // succeeds.
        Assert.Equal([true, false], crashing.Aligner);
        using var output = ZipFile.OpenRead(result.OutputFilePath);
        Assert.Contains("hallo freund", new StreamReader(output.GetEntry("content.xml")!.Open()).ReadToEnd());
    }

    /// <summary>A worker that dies whenever the aligner runs.</summary>
    private sealed class CrashesWithAligner(INativeSdkTranslator inner) : INativeSdkTranslator
    {
        /// <summary>
        /// useAligner of each TranslateDocument call, in call order.
        /// </summary>
        public List<bool> Aligner { get; } = [];
        public string Translate(string fromLang, string toLang, string text, CancellationToken ct = default) => inner.Translate(fromLang, toLang, text, ct);
        public void ClearModelCache() => inner.ClearModelCache();
        public string GetHardwareId() => inner.GetHardwareId();

        public bool TranslateDocument(string fromLang, string toLang, string fromPath, string toPath, bool useAligner = true, CancellationToken ct = default)
        {
            Aligner.Add(useAligner);
            return useAligner
                ? throw new NativeSdkWorkerCrashedException("The native SDK worker exited during a request.", 134, null)
                : inner.TranslateDocument(fromLang, toLang, fromPath, toPath, useAligner, ct);
        }
    }

    private sealed class RecordingFactory(INativeSdkWorkerProcessFactory inner) : INativeSdkWorkerProcessFactory
    {
        /// <summary>
        /// Every process the inner factory started, in start order.
        /// </summary>
        public List<INativeSdkWorkerProcess> Started { get; } = [];

        public INativeSdkWorkerProcess Start(string pipeName)
        {
            Started.Add(inner.Start(pipeName));
            return Started[^1];
        }
    }
}
