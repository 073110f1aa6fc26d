/*
 * Tests VixArchiveService on a saved workspace. A saved workspace loads back and its embedded
 * preview PNG can be extracted, while both loading and extraction refuse an archive whose
 * parameters entry names another schema. The second test edits the saved file with ZipFile, so the
 * archive is a ZIP whose 03_Parameters.json entry holds the schema name as text.
 */
using PelveNex.Models;
using PelveNex.Services;

namespace PelveNex.Tests;

public class VixArchiveTests
{
    [Fact]
    public void SavedWorkspaceLoadsBackAndItsPreviewIsExtracted()
    {
        string folder = Directory.CreateTempSubdirectory("vix-test-").FullName;
        string path = Path.Combine(folder, "case.vix");
        // The same 8×6 PNG is passed as both images, so the extracted preview must equal it byte
        // for byte whichever argument is the preview.
        byte[] png = TestImages.SolidPng(8, 6);
        VixArchiveService.Save(path, png, png, new VixCaseState(), new VixSystemInfo { Platform = "Linux" });

        var loaded = VixArchiveService.Load(path);
        Assert.Equal("Linux", loaded.System.Platform);

        string preview = Path.Combine(folder, "preview.png");
        Assert.True(VixArchiveService.TryExtractEmbeddedPreview(path, preview));
        Assert.Equal(png, File.ReadAllBytes(preview));
    }

    [Fact]
    public void WorkspaceWithAnotherSchemaIsRefused()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("vix-test-").FullName, "case.zip");
        byte[] png = TestImages.SolidPng(4, 4);
        VixArchiveService.Save(path, png, png, new VixCaseState(), new VixSystemInfo());
        using (var archive = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
        {
            var entry = archive.GetEntry("03_Parameters.json")!;
            string json;
            using (var reader = new StreamReader(entry.Open())) json = reader.ReadToEnd();
            // The entry is read in full, deleted and then created again under the same name.
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("03_Parameters.json").Open());
            // Only the schema name changes; the writer and then the archive are disposed when the
            // block ends, which writes the file before Load reads it.
            writer.Write(json.Replace(VixCaseState.SchemaName, "com.example.other"));
        }

        var error = Assert.Throws<InvalidDataException>(() => VixArchiveService.Load(path));
        Assert.Contains("Unsupported VIX schema", error.Message);
        // Extraction also refuses the unknown schema, by returning false rather than throwing.
        Assert.False(VixArchiveService.TryExtractEmbeddedPreview(path, path + ".png"));
    }
}
