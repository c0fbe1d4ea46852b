/*
 * Checks RenriZo's Album and Loc. Album opens a photo or a zip and lists only its image files in
 * natural order, keeping the zip readable until it is disposed. Loc saves a language code under
 * the RENRIZO_SETTINGS_DIR folder and translates texts with it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RenriZo;
using Xunit;

public class ViewerTests
{
    [Fact]
    public void OpeningAPhotoListsItsFolderInNaturalOrderFromThatPhoto()
    {
        string folder = Temp.NewFolder();
        foreach (var name in new[] { "img10.jpg", "img2.jpg", "notes.txt" }) File.WriteAllText(Path.Combine(folder, name), "x");
        // A folder named like an image and a text file must both stay out of the list.
        Directory.CreateDirectory(Path.Combine(folder, "sub.jpg"));
        using (var album = Album.Open(Path.Combine(folder, "img10.jpg")))
        {
            Assert.Equal(new[] { "img2.jpg", "img10.jpg" }, album.Photos.Select(p => p.Name));
            // Natural order puts img2 before img10, so the opened photo sits at index 1.
            Assert.Equal(1, album.StartIndex);
            Assert.Equal(Path.GetFileName(folder), album.Title);
        }
    }

    [Fact]
    public void OpeningAZipListsOnlyItsPhotosByEntryPathAndReadsThemUntilDisposed()
    {
        string zip = Path.Combine(Temp.NewFolder(), "album.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // A directory entry ending in "/" is not listed as a photo, even though its name ends
            // in .jpg.
            archive.CreateEntry("folder.jpg/");
            foreach (var name in new[] { "sub/b.png", "a.jpg", "readme.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("data of " + name);
        }
        var album = Album.Open(zip);
        Assert.Equal(new[] { "a.jpg", "sub/b.png" }, album.Photos.Select(p => p.Key));
        using (var reader = new StreamReader(album.Read(album.Photos[1]))) Assert.Equal("data of sub/b.png", reader.ReadToEnd());
        album.Dispose();
        // Reading after Dispose throws, which shows the album kept the zip open until then.
        Assert.Throws<ObjectDisposedException>(() => album.Read(album.Photos[0]));
    }

    [Fact]
    public void OpeningAMissingOrUnsupportedFileFails()
    {
        string folder = Temp.NewFolder();
        Assert.Throws<FileNotFoundException>(() => Album.Open(Path.Combine(folder, "gone.jpg")));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");
        Assert.Throws<InvalidDataException>(() => Album.Open(Path.Combine(folder, "notes.txt")));
    }

    [Fact]
    public void SavedLanguageIsWrittenAndUsedForTranslations()
    {
        Loc.Save("ja");
        Assert.Equal("ja", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("RENRIZO_SETTINGS_DIR"), "language.txt")));
        Assert.Equal("言語", Loc.T("언어"));
        // An unknown code is not applied: the language stays "ja", and untranslated text comes
        // back unchanged.
        Loc.Save("xx");
        Assert.Equal("ja", Loc.Code);
        Assert.Equal("no such row", Loc.T("no such row"));
    }
}
