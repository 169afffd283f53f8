/*
 * Translates a text file and a minimal .docx for a subscriber through the in-process server, using
 * the host from OfflineModeTests, with outputs saved beside the sources. It then rebuilds the host
 * on the same folder to check that the job history reloads and that a deletion reaches the
 * workflow's history. The results are checked on disk after the first host is disposed.
 */
using System.IO.Compression;
using Cylania.Stubs.CloudServer;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Tests.Desktop;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Host;

public class DocumentTranslationTests
{
    [Fact]
    public async Task A_subscribers_documents_go_through_the_stand_in_next_to_the_source_and_their_history_outlives_a_restart()
    {
        await using var server = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var url = server.Urls.First() + "/";
        var folder = Directory.CreateTempSubdirectory("cylania-documents-").FullName;
        var (txt, docx) = (Path.Combine(folder, "letter.txt"), Path.Combine(folder, "report.docx"));
        File.WriteAllText(txt, "hello good friend");
        // An existing "letter (de).txt" makes the text output take the next free name, "letter (de
        // 2).txt".
        File.WriteAllText(Path.Combine(folder, "letter (de).txt"), "taken");
        // A .docx is a zip; one word/document.xml entry with a single text run is enough here.
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>good morning</w:t></w:r></w:p></w:body></w:document>");

        using (var host = OfflineModeTests.BuildHost(url, folder))
        {
            // Registering, flagging the subscription through the test route and refreshing the
            // session give the host the subscriber tier before any files are added.
            await host.Services.GetRequiredService<IAccountService>().RegisterAsync("doc@example.test", "secret-1");
            using (var http = new HttpClient())
                (await http.PostAsync(url + "test/subscription",
                    new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "doc@example.test", ["active"] = "true" }))).EnsureSuccessStatusCode();
            await host.Services.GetRequiredService<SessionStateStore>().RefreshAsync();
            // SourceFolder makes each output land next to its source file in the temporary folder.
            host.Services.GetRequiredService<GeneralSettingsViewModel>().SavePathPolicy = SavePathPolicy.SourceFolder;
            // ActivatorUtilities supplies this OptionsDialog instance alongside the registered
            // services.
            var files = ActivatorUtilities.CreateInstance<FileTranslationViewModel>(host.Services, new OptionsDialog("en_GB", "de_DE"));

            files.AddDroppedFiles([txt, docx]);
            await WaitUntil(() => files.Jobs.Count == 2 && files.Jobs.All(j => j.IsCompleted));
            var workflow = host.Services.GetRequiredService<FileTranslationWorkflow>();
            // Jobs finishing is followed by a separate wait until both are in the workflow's
            // recent history.
            await WaitUntil(() => workflow.GetRecentHistoryAsync().Result.Count == 2);
        }
        Assert.Equal("hallo gut freund", File.ReadAllText(Path.Combine(folder, "letter (de 2).txt")));
        using (var zip = ZipFile.OpenRead(Path.Combine(folder, "report (de).docx")))
            Assert.Contains("<w:t>gut morgen</w:t>", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());

        using (var restarted = OfflineModeTests.BuildHost(url, folder))
        {
            // After the restart both jobs are expected back from stored history with their output
            // names.
            var files = ActivatorUtilities.CreateInstance<FileTranslationViewModel>(restarted.Services, new OptionsDialog("en", "de"));
            await WaitUntil(() => files.Jobs.Count == 2);
            Assert.Equal(["letter (de 2).txt", "report (de).docx"], files.Jobs.Select(j => j.TranslatedFileName).Order());
            // Deleting the text job should leave one record in the workflow's history.
            files.Jobs.Single(j => j.SourceFileName == "letter.txt").DeleteCommand.Execute(null);
            var workflow = restarted.Services.GetRequiredService<FileTranslationWorkflow>();
            await WaitUntil(() => workflow.GetRecentHistoryAsync().Result.Count == 1);
        }
        await server.StopAsync();
    }
}
