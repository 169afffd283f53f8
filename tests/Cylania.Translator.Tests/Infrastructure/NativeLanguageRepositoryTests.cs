/*
 * Lays out model folders under the host's models path and checks which languages the native SDK
 * language repository lists. A pair counts only with a version folder holding a model file.
 */
using Cylania.Translator.Infrastructure.NativeSdk;

namespace Cylania.Translator.Tests.Infrastructure;

public class NativeLanguageRepositoryTests
{
    [Fact]
    public async Task Lists_only_languages_with_complete_model_folders_in_both_directions()
    {
        using var host = new InfrastructureTestHost();
        var models = Path.Combine(host.Folder, "models");
        // Creates models/<folder>/1, and writes dictionary.txt into it only when withModel is
        // true.
        void AddPair(string folder, bool withModel)
        {
            var version = Directory.CreateDirectory(Path.Combine(models, folder, "1"));
            if (withModel)
                File.WriteAllText(Path.Combine(version.FullName, "dictionary.txt"), "hello bonjour");
        }
        AddPair("en_fr", true);
        AddPair("fr-en", true);   // dash form
        AddPair("es_en", true);   // one direction only
        AddPair("en_de", true);
        AddPair("de_en", false);  // incomplete
        // A folder whose name has no pair form, which must be skipped.
        Directory.CreateDirectory(Path.Combine(models, "notes"));

        var languages = await host.Get<NativeSdkLanguageRepository>().GetLanguagesAsync();

        // en and fr come from en_fr and fr-en together; es lacks en→es, and de lacks a complete
        // de_en. Order() makes the check independent of listing order.
        Assert.Equal(["en", "fr"], languages.Select(l => l.Code).Order());
        Assert.All(languages, l => Assert.True(l.CanTranslateDocument));
    }
}
