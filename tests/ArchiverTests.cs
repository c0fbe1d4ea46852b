using AllaVan;
using Xunit;

public class ArchiverTests
{
    [Fact]
    public void BaseNameDropsVolumeAndCompressedTarExtensions()
    {
        Assert.Equal("a", Formats.BaseName("a.7z.001"));
        Assert.Equal("x", Formats.BaseName("x.tar.gz"));
    }
}
