// Stand-in for the Cylania cloud translation engine: word-for-word translation from Data/dictionaries, for text and documents.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Cylania.Stubs.CloudServer;

public sealed partial class Translator
{
    private static readonly XNamespace WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace OfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private readonly string _folder;
    private readonly Dictionary<string, Dictionary<string, string>> _pairs = [];

    public Translator(string folder)
    {
        _folder = folder;
        foreach (var file in Directory.GetFiles(folder, "*.txt"))
        {
            var words = new Dictionary<string, string>();
            foreach (var line in File.ReadLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
            {
                var eq = line.IndexOf('=');
                if (eq > 0)
                    words[line[..eq].Trim().ToLowerInvariant()] = line[(eq + 1)..].Trim();
            }
            _pairs[Path.GetFileNameWithoutExtension(file)] = words;
        }
        Languages = [.. _pairs.Keys.SelectMany(k => k.Split('_')).Distinct().OrderBy(c => c == "en" ? "" : c)];
    }

    /// <summary>Base codes that have at least one dictionary, English first.</summary>
    public IReadOnlyList<string> Languages { get; }

    /// <summary>Non-English languages with dictionaries in both directions (one offline model each).</summary>
    public IEnumerable<string> ModelLanguages => Languages.Where(c => c != "en" && _pairs.ContainsKey($"en_{c}") && _pairs.ContainsKey($"{c}_en"));

    public static string BaseCode(string? code) => code is null or "auto" ? "" : code.Split('_', '-')[0].ToLowerInvariant();

    public static string DisplayName(string code) => CultureInfo.GetCultureInfo(code).EnglishName;

    /// <summary>The language whose dictionaries know most words of the text; English when none does.</summary>
    public string Detect(string text)
    {
        var words = Tokens().Matches(text).Where(m => m.Groups["w"].Success).Select(m => m.Value.ToLowerInvariant()).ToList();
        return Languages
            .Select(lang => (lang, hits: words.Count(w => _pairs.Any(p => p.Key.StartsWith(lang + "_") && p.Value.ContainsKey(w)))))
            .Aggregate(("en", 0), (best, next) => next.hits > best.Item2 ? next : best).Item1;
    }

    /// <summary>A text translator for the pair (from "" = detect on the sample), pivoting through English when needed.</summary>
    public Func<string, string> Resolve(string from, string to, string sample)
    {
        if (from.Length == 0)
            from = Detect(sample);
        if (!Languages.Contains(from) || !Languages.Contains(to))
            throw new NotSupportedException($"Unsupported language pair: {from} -> {to}.");
        if (from == to)
            return text => text;
        if (_pairs.TryGetValue($"{from}_{to}", out var direct))
            return text => Apply(text, direct);
        if (_pairs.TryGetValue($"{from}_en", out var toEnglish) && _pairs.TryGetValue($"en_{to}", out var fromEnglish))
            return text => Apply(Apply(text, toEnglish), fromEnglish);
        throw new NotSupportedException($"Unsupported language pair: {from} -> {to}.");
    }

    /// <summary>Translates the text of a .txt, .docx (word/document.xml w:t) or .odt (content.xml body) file.</summary>
    public byte[] TranslateDocument(byte[] file, string extension, string from, string to)
    {
        switch (extension.TrimStart('.').ToLowerInvariant())
        {
            case "txt":
                var text = Encoding.UTF8.GetString(file);
                return Encoding.UTF8.GetBytes(Resolve(from, to, text)(text));
            case "docx":
                return RewriteZipXml(file, "word/document.xml", doc => doc.Descendants(WordNs + "t").SelectMany(t => t.Nodes().OfType<XText>()), from, to);
            case "odt":
                return RewriteZipXml(file, "content.xml", doc => doc.Descendants(OfficeNs + "body").DescendantNodes().OfType<XText>(), from, to);
            default:
                throw new NotSupportedException($"Unsupported document format: {extension}.");
        }
    }

    /// <summary>Zip with en_{code}/1/dictionary.txt and {code}_en/1/dictionary.txt; the sum of their sizes.</summary>
    public (byte[] Zip, long InstalledBytes) BuildModel(string code)
    {
        using var ms = new MemoryStream();
        long installed = 0;
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var pair in new[] { $"en_{code}", $"{code}_en" })
            {
                var bytes = File.ReadAllBytes(Path.Combine(_folder, pair + ".txt"));
                installed += bytes.Length;
                using var entry = zip.CreateEntry($"{pair}/1/dictionary.txt").Open();
                entry.Write(bytes);
            }
        }
        return (ms.ToArray(), installed);
    }

    private byte[] RewriteZipXml(byte[] file, string entryName, Func<XDocument, IEnumerable<XText>> texts, string from, string to)
    {
        using var ms = new MemoryStream();
        ms.Write(file);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true))
        {
            var entry = zip.GetEntry(entryName) ?? throw new InvalidDataException($"{entryName} is missing.");
            XDocument doc;
            using (var read = entry.Open())
                doc = XDocument.Load(read, LoadOptions.PreserveWhitespace);
            var nodes = texts(doc).ToList();
            var translate = Resolve(from, to, string.Join(" ", nodes.Select(n => n.Value)));
            foreach (var node in nodes)
                node.Value = translate(node.Value);
            using var write = entry.Open();
            write.SetLength(0);
            using var xml = XmlWriter.Create(write, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            doc.Save(xml);
        }
        return ms.ToArray();
    }

    private static string Apply(string text, Dictionary<string, string> words) => Tokens().Replace(text, m =>
    {
        if (!m.Groups["w"].Success || !words.TryGetValue(m.Value.ToLowerInvariant(), out var target) || target.Length == 0)
            return m.Value;
        return char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(target[0]) + target[1..] : target;
    });

    // Kept as they are: script/style blocks, comments, tags, entities. Translated: words.
    [GeneratedRegex(@"(?<keep><script\b.*?</script>|<style\b.*?</style>|<!--.*?-->|<[^>]*>|&#?\w+;)|(?<w>\p{L}[\p{L}\p{M}'’]*)", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Tokens();
}
