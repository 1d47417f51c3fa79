/*
 * Checks BasicChatImageProcessor against files written into a per-test temporary folder. An
 * accepted image is copied unchanged into a cache folder with its type read from its content.
 * Missing, oversized or non-image files are refused before any cache folder appears.
 */
using Elvilin.Chat.Core.Media;

namespace Elvilin.Tests;

public class BasicChatImageProcessorTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("chat-image-").FullName;
    private readonly BasicChatImageProcessor _processor = new();

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task AnImageIsCopiedIntoTheCacheUnchanged()
    {
        // Pairing a .dat name with GIF content shows that the MIME type and the cached extension
        // come from the bytes, while FileName keeps the given name.
        byte[] gif = [.. "GIF89a"u8, 1, 0, 1, 0];
        var prepared = await _processor.PrepareImageAsync(Write("photo.dat", gif), Path.Combine(_folder, "cache"));
        Assert.Equal(("photo.dat", "image/gif", ".gif"), (prepared.FileName, prepared.MimeType, Path.GetExtension(prepared.LocalPath)));
        Assert.Equal(gif, File.ReadAllBytes(prepared.LocalPath));
        // The basic processor makes no thumbnail.
        Assert.Empty(prepared.ThumbBytes);
    }

    [Fact]
    public async Task MissingLargeOrUnknownFilesAreRefused()
    {
        var cache = Path.Combine(_folder, "cache");
        await Assert.ThrowsAsync<FileNotFoundException>(() => _processor.PrepareImageAsync(Path.Combine(_folder, "none.png"), cache));
        var large = Write("large.jpg", [0xff, 0xd8, 0xff]);
        // The file is grown in place to one byte over 10 MB.
        using (var stream = File.OpenWrite(large)) stream.SetLength(10L * 1024 * 1024 + 1);
        Assert.Equal("图片超过 10 MB", (await Assert.ThrowsAsync<InvalidDataException>(() => _processor.PrepareImageAsync(large, cache))).Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => _processor.PrepareImageAsync(Write("text.png", "hello"u8.ToArray()), cache));
        // None of the three refusals may create the cache folder.
        Assert.False(Directory.Exists(cache));
    }
}
