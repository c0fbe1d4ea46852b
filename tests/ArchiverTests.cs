/*
 * Runs xunit checks on the AllaVan archive code: creating zip, tar, compressed-tar and split
 * archives, refusing bad requests, naming rules for formats and paths, in-place editing checks,
 * text translation and the handoff between pack launches. Each fact builds its inputs in its own
 * fresh folder from Temp.NewFolder, so facts share no files. The Create and Sources helpers supply
 * the common call and input tree, and TarNames lists tar members so compressed output can be
 * inspected without the library under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using AllaVan;
using Xunit;

public class ArchiverTests
{
    /// <summary>
    /// Passes no cancellation and fixed values for the remaining Archives.Create arguments, so
    /// facts vary only target, format, sources, password and volume size.
    /// </summary>
    static string Create(string target, string extension, IList<string> sources, string password = null, int volumeMiB = 0)
    {
        return Archives.Create(target, extension, sources, password, 5, CancellationToken.None, null, volumeMiB);
    }

    /// <summary>A folder "photos" holding sub/deep.txt, and a loose note.txt beside it.</summary>
    static string[] Sources(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "photos", "sub"));
        File.WriteAllText(Path.Combine(folder, "photos", "sub", "deep.txt"), "deep");
        File.WriteAllText(Path.Combine(folder, "note.txt"), "note");
        return new[] { Path.Combine(folder, "photos"), Path.Combine(folder, "note.txt") };
    }

    /// <summary>
    /// Walks 512-byte tar headers. The name is bytes 0–99 and the size is 11 octal digits at offset
    /// 124. Data is skipped rounded up to whole blocks, so a 4-byte file skips 512. It stops at a
    /// zero block or a short read.
    /// </summary>
    static List<string> TarNames(Stream tar)
    {
        var names = new List<string>(); var header = new byte[512];
        while (tar.Read(header, 0, 512) == 512 && header[0] != 0)
        {
            names.Add(Encoding.UTF8.GetString(header, 0, 100).TrimEnd('\0'));
            long size = Convert.ToInt64(Encoding.ASCII.GetString(header, 124, 11).Trim('\0', ' '), 8);
            for (long skip = (size + 511) / 512 * 512; skip > 0; skip -= tar.Read(new byte[512], 0, 512)) { }
        }
        return names;
    }

    [Fact]
    public void CreatesZipAndCompressedTarFromAFolderAndAFile()
    {
        string folder = Temp.NewFolder(); var sources = Sources(folder);
        string zip = Path.Combine(folder, "x.zip");
        Assert.Equal(zip, Create(zip, ".zip", sources));
        using (var archive = ZipFile.OpenRead(zip))
        {
            Assert.Equal("deep", new StreamReader(archive.GetEntry("photos/sub/deep.txt").Open()).ReadToEnd());
            Assert.NotNull(archive.GetEntry("note.txt"));
        }
        // Checks with Subset, so extra entries such as the folder records are allowed.
        string tgz = Create(Path.Combine(folder, "y.tar.gz"), ".tar.gz", sources);
        using (var tar = new GZipStream(File.OpenRead(tgz), CompressionMode.Decompress))
            Assert.Subset(new HashSet<string>(TarNames(tar)), new HashSet<string> { "photos/sub/deep.txt", "note.txt" });
        // Creation must leave no ".allavan-*" working folder behind in the target folder.
        Assert.Empty(Directory.GetDirectories(folder, ".allavan-*"));
    }

    [Fact]
    public void SplitZipGoesIntoAPartsFolderAndReturnsTheFirstVolume()
    {
        string folder = Temp.NewFolder(), data = Path.Combine(folder, "random.bin");
        // 1536 KiB of seeded random bytes barely compresses, so a 1 MiB volume limit must produce
        // at least a .001 and a .002 part.
        var bytes = new byte[1536 * 1024]; new Random(7).NextBytes(bytes); File.WriteAllBytes(data, bytes);
        string first = Create(Path.Combine(folder, "z.zip"), ".zip", new[] { data }, null, 1);
        Assert.Equal(Path.Combine(folder, "z.zip.parts", "z.zip.001"), first);
        Assert.True(File.Exists(first));
        Assert.True(File.Exists(Path.Combine(folder, "z.zip.parts", "z.zip.002")));
    }

    [Fact]
    public void CreateRefusesBadRequestsAndLeavesNoTarget()
    {
        string folder = Temp.NewFolder(); var sources = Sources(folder);
        string taken = Path.Combine(folder, "taken.zip"); File.WriteAllText(taken, "mine");
        // An existing target is refused, and the check that follows proves its content is
        // untouched.
        Assert.Throws<IOException>(() => Create(taken, ".zip", sources));
        Assert.Equal("mine", File.ReadAllText(taken));
        Directory.CreateDirectory(Path.Combine(folder, "other"));
        File.WriteAllText(Path.Combine(folder, "other", "note.txt"), "twin");
        // Cases, in order: a password containing a newline for 7z, a non-ASCII password for zip,
        // volume splitting with plain tar, two sources that share the leaf name note.txt, and an
        // empty source list.
        var refused = new Action<string>[] {
            target => Create(target, ".7z", sources, "a\nb"),
            target => Create(target, ".zip", sources, "암호"),
            target => Create(target, ".tar", sources, null, 1),
            target => Create(target, ".zip", new[] { sources[1], Path.Combine(folder, "other", "note.txt") }),
            target => Create(target, ".zip", new string[0]),
        };
        foreach (var create in refused)
        {
            string target = Path.Combine(folder, "out.zip");
            Assert.Throws<IOException>(() => create(target));
            // A refused request must create neither the target file nor a ".parts" folder.
            Assert.False(File.Exists(target) || Directory.Exists(target + ".parts"));
        }
        string tgz = Path.Combine(folder, "out.tar.gz");
        Assert.Throws<IOException>(() => Create(tgz, ".tar.gz", sources, "secret"));
        Assert.False(File.Exists(tgz));
        Assert.Empty(Directory.GetDirectories(folder, ".allavan-*"));
    }

    [Fact]
    public void ARunThatSevenZipRefusesCarriesItsReason()
    {
        string folder = Temp.NewFolder(); var sources = Sources(folder);
        // Creating a .rar must fail, and the exception message must carry the refusal text.
        var error = Assert.Throws<IOException>(() => Create(Path.Combine(folder, "x.rar"), ".rar", sources));
        Assert.Contains("Unsupported archive type", error.Message);
        Assert.False(File.Exists(Path.Combine(folder, "x.rar")));
    }

    [Fact]
    public void FormatRules()
    {
        // BaseName strips volume numbers and compound or short tar extensions, so all three names
        // reduce to their stem.
        Assert.Equal("a", Formats.BaseName("a.7z.001"));
        Assert.Equal("x", Formats.BaseName("x.tar.gz"));
        Assert.Equal("x", Formats.BaseName("x.tgz"));
        // The format name keeps the file's own letter case.
        Assert.Equal("7Z", Formats.ForFile("b.7Z")[0].Name);
        Assert.Equal(L.T("이 버전에서는 EGG와 ALZ를 지원하지 않습니다."), Assert.Throws<IOException>(() => Formats.ForFile("a.egg")).Message);
        Assert.Equal(L.T("이 버전에서는 EGG와 ALZ를 지원하지 않습니다."), Assert.Throws<IOException>(() => Formats.ForFile("a.ALZ")).Message);
        Assert.Equal(L.T("지원하는 압축 파일 형식이 아닙니다."), Assert.Throws<IOException>(() => Formats.ForFile("a.foo")).Message);
        Assert.True(Formats.IsArchive("a.zip.001") && Formats.IsArchive("a.tbz2") && Formats.IsArchive("a.egg"));
        // Only the first volume of a split set counts as an archive, which is why a.7z.002 is
        // false while a.zip.001 is true.
        Assert.False(Formats.IsArchive("a.txt") || Formats.IsArchive("a.7z.002"));
    }

    [Fact]
    public void SafePathRules()
    {
        // Leading "./" segments are dropped and separators become backslashes, but a "./" in the
        // middle is refused.
        Assert.Equal(@"a\b.txt", SafePaths.Member("././a/b.txt", false));
        Assert.Throws<IOException>(() => SafePaths.Member("./a/./b.txt", false));
        Assert.Equal("", SafePaths.Member("./", true));
        Assert.Throws<IOException>(() => SafePaths.Member(".", false));
        // Reserved device names in any case, trailing dots or spaces, and empty names are refused.
        // A longer stem such as "auxiliary" passes.
        foreach (var bad in new[] { "AUX.log", "com1", "name.", "name ", "" })
            Assert.Throws<IOException>(() => SafePaths.CheckComponent(bad));
        SafePaths.CheckComponent("auxiliary.log");
        string folder = Temp.NewFolder();
        File.WriteAllText(Path.Combine(folder, "a.txt"), "");
        File.WriteAllText(Path.Combine(folder, "a (2).txt"), "");
        Directory.CreateDirectory(Path.Combine(folder, "out"));
        // With a.txt and a (2).txt already taken, the next free number is 3. A free name comes
        // back unchanged.
        Assert.Equal(Path.Combine(folder, "a (3).txt"), SafePaths.NextName(folder, "a.txt", false));
        Assert.Equal(Path.Combine(folder, "b.txt"), SafePaths.NextName(folder, "b.txt", false));
        Assert.Equal(Path.Combine(folder, "out (2)"), SafePaths.NextFolder(folder, "out"));
        Assert.Equal(Path.Combine(folder, "out (2)"), SafePaths.NextName(folder, "out", true));
    }

    [Fact]
    public void EditRefusesOtherFormatsAndChangedArchives()
    {
        string folder = Temp.NewFolder(); var sources = Sources(folder);
        string tar = Create(Path.Combine(folder, "x.tar"), ".tar", sources), zip = Create(Path.Combine(folder, "x.zip"), ".zip", sources);
        var info = new FileInfo(zip);
        // Edit refuses a tar archive. For zip, a length or last-write time that differs from the
        // file is refused.
        Assert.Throws<IOException>(() => ArchiveTools.Edit(tar, sources, new ArchiveEntry[0], new FileInfo(tar).Length, File.GetLastWriteTimeUtc(tar), CancellationToken.None, null));
        Assert.Throws<IOException>(() => ArchiveTools.Edit(zip, sources, new ArchiveEntry[0], info.Length + 1, info.LastWriteTimeUtc, CancellationToken.None, null));
        Assert.Throws<IOException>(() => ArchiveTools.Edit(zip, sources, new ArchiveEntry[0], info.Length, info.LastWriteTimeUtc.AddSeconds(-5), CancellationToken.None, null));
        Assert.Empty(Directory.GetDirectories(folder, ".allavan-*"));
    }

    [Fact]
    public void EnglishRunTranslatesKoreanTexts()
    {
        Assert.Equal("Cancel", L.T("취소"));
        // Text with no translation row comes back as it was given.
        Assert.Equal("no such row", L.T("no such row"));
    }

    [Fact]
    public void SecondPackLaunchHandsItsPathToTheFirst()
    {
        List<string> gathered = null;
        // The first launch collects paths. The sleep lets it start before the second launch, which
        // hands over its path, so both arrive in the first launch's list in launch order.
        var first = new Thread(() => gathered = PackGather.Collect("/a/one"));
        first.Start();
        Thread.Sleep(500);
        var second = new Thread(() => PackGather.Collect("/b/two"));
        second.Start();
        second.Join(); first.Join();
        Assert.Equal(new[] { "/a/one", "/b/two" }, gathered);
    }
}
