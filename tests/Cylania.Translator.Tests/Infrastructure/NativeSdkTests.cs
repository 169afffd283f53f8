using System.IO.Compression;
using Cylania.Translator.NativeSdk;
using Cylania.Translator.NativeSdk.OutOfProcess;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cylania.Translator.Tests.Infrastructure;

public class NativeSdkTests
{
    private static void InstallPair(InfrastructureTestHost host, string pair, string dictionary)
        => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(host.Folder, "models", pair, "1")).FullName, "dictionary.txt"), dictionary);

    [Fact]
    public void The_worker_translates_text_pivoting_through_english_and_documents_and_a_crashed_worker_is_replaced()
    {
        using var host = new InfrastructureTestHost();
        InstallPair(host, "en_de", "hello=hallo\nfriend=freund");
        InstallPair(host, "fr_en", "bonjour=hello\nami=friend");
        var docx = Path.Combine(host.Folder, "letter.docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document><w:body><w:p><w:r><w:t>Hello &amp; friend</w:t></w:r></w:p></w:body></w:document>");
        var translator = host.Get<INativeSdkTranslator>();

        Assert.IsType<NativeSdkWorkerClient>(translator);
        Assert.Equal("Hallo freund!", translator.Translate("fr", "de", "Bonjour ami!"));
        Assert.True(translator.TranslateDocument("en", "de", docx, Path.Combine(host.Folder, "brief.docx")));
        using (var zip = ZipFile.OpenRead(Path.Combine(host.Folder, "brief.docx")))
            Assert.Contains("<w:t>Hallo &amp; freund</w:t>", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());

        var factory = new RecordingFactory(new NativeSdkWorkerProcessFactory(host.Get<NativeSdkOptions>()));
        using var worker = new NativeSdkWorkerClient(host.Get<NativeSdkOptions>(), factory, NullLogger<NativeSdkWorkerClient>.Instance);
        Assert.Equal("hallo", worker.Translate("en", "de", "hello"));
        factory.Started[0].Kill();
        Assert.Throws<NativeSdkWorkerCrashedException>(() => worker.Translate("en", "de", "hello"));
        Assert.Equal("freund", worker.Translate("en", "de", "friend"));
        Assert.Equal(2, factory.Started.Count);
    }

    private sealed class RecordingFactory(INativeSdkWorkerProcessFactory inner) : INativeSdkWorkerProcessFactory
    {
        public List<INativeSdkWorkerProcess> Started { get; } = [];

        public INativeSdkWorkerProcess Start(string pipeName)
        {
            Started.Add(inner.Start(pipeName));
            return Started[^1];
        }
    }
}
