/*
 * Checks how FileTranslationWorkflow names translated outputs and how it moves a finished temp
 * file to the user's chosen path. Planning builds the name from the source file name and the
 * target language, and it steps a counter past any name that is taken. Committing moves the temp
 * file, and it deletes that file when the move fails.
 */
using Cylania.Translator.Application.FileTranslation;

namespace Cylania.Translator.Tests.Application;

public class FileSavePlanTests
{
    [Fact]
    public async Task Plans_never_reuse_a_taken_name_and_ask_every_time_renders_into_temp()
    {
        var host = new ApplicationTestHost();
        var workflow = host.Get<FileTranslationWorkflow>();
        var source = Path.Combine(host.FileSystem.Root, "notes.docx");
        // An existing "notes (de).docx" takes the plain name, so the first plan has to step to a
        // counter.
        await File.WriteAllTextAsync(Path.Combine(host.FileSystem.Root, "notes (de).docx"), "old");

        var first = workflow.PlanOutput(source, "de_DE", SavePathPolicy.SourceFolder, null);
        // "de_DE" and "de-AT" both reduce to the "de" suffix. This plan gets "de 3" although no
        // file was written for the first plan, so a name that has been planned counts as taken.
        var second = workflow.PlanOutput(source, "de-AT", SavePathPolicy.SourceFolder, null);
        // A whitespace-only folder under SpecifiedFolder is asserted below to plan into the
        // Downloads directory.
        var folder = workflow.PlanOutput(source, "fr", SavePathPolicy.SpecifiedFolder, "  ");
        // AskEveryTime renders under the temp directory, and the clean name goes to the save
        // dialog as SuggestedSaveFileName.
        var ask = workflow.PlanOutput(source, "fr", SavePathPolicy.AskEveryTime, null);

        Assert.Equal(Path.Combine(host.FileSystem.Root, "notes (de 2).docx"), first.OutputPath);
        Assert.Equal(Path.Combine(host.FileSystem.Root, "notes (de 3).docx"), second.OutputPath);
        Assert.Equal(Path.Combine(host.FileSystem.DownloadsDirectory, "notes (fr).docx"), folder.OutputPath);
        Assert.StartsWith(host.FileSystem.TempDirectory, ask.OutputPath);
        Assert.Equal("notes (fr).docx", ask.SuggestedSaveFileName);
    }

    [Fact]
    public async Task Committing_moves_the_temp_output_and_a_failed_move_discards_it()
    {
        var host = new ApplicationTestHost();
        var workflow = host.Get<FileTranslationWorkflow>();
        var temp = Path.Combine(host.FileSystem.Root, "lx_1.txt");
        await File.WriteAllTextAsync(temp, "done");
        var final = Path.Combine(host.FileSystem.Root, "final.txt");

        var saved = await workflow.CommitSavedFileAsync(temp, final);
        await File.WriteAllTextAsync(temp, "again");
        // The "missing" folder does not exist, so this move fails.
        var failed = await workflow.CommitSavedFileAsync(temp, Path.Combine(host.FileSystem.Root, "missing", "x.txt"));

        Assert.True(saved.IsSuccess);
        Assert.Equal("done", await File.ReadAllTextAsync(final));
        Assert.Equal("SAVE_FAILED", failed.Error!.Code);
        // The temp file is gone after the failed commit too, not only after the successful move.
        Assert.False(File.Exists(temp));
    }
}
