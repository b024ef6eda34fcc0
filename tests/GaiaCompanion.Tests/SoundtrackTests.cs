/*
 * Tests soundtrack import. SoundtrackService copies MSU-1 tracks from a folder or a zip into the
 * engine folder, reports track and byte counts, recognises a pack it already holds, and lists
 * installed packs only while their files still match what was imported. Packs are built on the fly
 * from small synthetic tracks, and bad headers, track numbers, paths and links are each expected
 * to be refused with a set message. SoundtrackActivation then switches an installed pack on and
 * off.
 */
using System.IO.Compression;

public class SoundtrackTests
{
    private readonly string engine = Support.Engine();

    /// <summary>An MSU-1 track: the header, a loop point and frames of 16-bit stereo samples.</summary>
    private static byte[] Track(int frames, byte fill, string magic = "MSU1") =>
        [.. System.Text.Encoding.ASCII.GetBytes(magic), 1, 0, 0, 0, .. Enumerable.Repeat(fill, frames * 4)];

    private static string Folder(params (string Name, byte[] Bytes)[] files)
    {
        var folder = Support.Scratch();
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        return folder;
    }

    private static string Zip(params (string Name, byte[] Bytes)[] files)
    {
        var path = Path.Combine(Support.Scratch(), "pack.zip");
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        foreach (var (name, bytes) in files)
            using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes, 0, bytes.Length);
        return path;
    }

    private static readonly (string, byte[])[] Pack =
        [("iog_msu1-1.pcm", Track(10, 7)), ("iog_msu1-2.pcm", Track(20, 9)), ("Artist Track Credit Link.docx", [1, 2, 3])];

    private Task<IReadOnlyList<SoundtrackImportResult>> Installed() => SoundtrackService.FindInstalledAsync(engine);

    [Fact]
    public async Task AFolderAndAZipImportAndTheSamePackAgainIsAlreadyInstalled()
    {
        var folder = await SoundtrackService.ImportAsync(Folder(Pack), engine);
        Assert.False(folder.AlreadyInstalled);
        // The byte total adds every file: 8 + 40 for track 1, 8 + 80 for track 2 and 3 for the
        // document, 139 in all, while only the two tracks are counted as tracks.
        Assert.Equal((2, 8 + 40 + 8 + 80 + 3L), (folder.TrackCount, folder.TotalBytes));
        // An entry under a subfolder in the zip is found, and a different set of tracks becomes a
        // second pack.
        var zip = await SoundtrackService.ImportAsync(Zip(("pack/iog_msu1-3.pcm", Track(5, 1))), engine);
        Assert.Equal(new[] { folder, zip }.OrderBy(x => x.PackDirectory), (await Installed()).OrderBy(x => x.PackDirectory));
        // The same files delivered as a zip are matched to the earlier folder import and are not
        // copied again.
        var again = await SoundtrackService.ImportAsync(Zip(Pack), engine);
        Assert.True(again.AlreadyInstalled);
        Assert.Equal(folder.PackDirectory, again.PackDirectory);
    }

    [Fact]
    public async Task APackChangedAfterImportIsNotListed()
    {
        var pack = await SoundtrackService.ImportAsync(Folder(Pack), engine);
        // Imported tracks are stored under gaia-N names, so iog_msu1-2.pcm becomes gaia-2.pcm.
        var track = Path.Combine(pack.PackDirectory, "gaia-2.pcm");
        var bytes = File.ReadAllBytes(track);
        // Byte 20 lies in the sample data after the 8-byte header, so the size stays the same and
        // only the content changes.
        bytes[20] ^= 0xFF;
        File.WriteAllBytes(track, bytes);
        Assert.Empty(await Installed());
        var status = await SoundtrackService.InspectInstalledAsync(pack.PackDirectory, default);
        Assert.Equal((false, "gaia-2.pcm is missing or changed since import."), (status.IsValid, status.Summary));
    }

    [Theory]
    [InlineData("iog_msu1-1.pcm", "MSU2", "Invalid MSU1 header: iog_msu1-1.pcm")]
    [InlineData("iog_msu1-32.pcm", "MSU1", "Use Gaia track names such as iog_msu1-1.pcm (track numbers 1–31).")]
    [InlineData("../iog_msu1-1.pcm", "MSU1", "Unsafe soundtrack archive path.")]
    public async Task BadPacksAreRefusedWithTheirMessage(string name, string magic, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => SoundtrackService.ImportAsync(Zip((name, Track(4, 0, magic))), engine));
        Assert.Equal(message, error.Message);
        // A refused pack leaves nothing installed.
        Assert.Empty(await Installed());
    }

    [Fact]
    public async Task AFolderHoldingALinkIsRefused()
    {
        var folder = Folder(Pack);
        // The ln command creates the symbolic link, so this test needs ln on the path.
        using (var link = System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(folder, "iog_msu1-1.pcm")}\" \"{Path.Combine(folder, "iog_msu1-3.pcm")}\""))
            link.WaitForExit();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => SoundtrackService.ImportAsync(folder, engine));
        Assert.Equal("Soundtrack paths must not contain symbolic links or junctions.", error.Message);
    }

    [Fact]
    public async Task AnImportedPackIsEnabledAndOriginalAudioRestored()
    {
        var pack = await SoundtrackService.ImportAsync(Folder(Pack), engine);
        Assert.Equal(new SoundtrackActivationState(false, null), SoundtrackActivation.Read(engine));
        SoundtrackActivation.Enable(engine, pack.PackDirectory);
        Assert.Equal(new SoundtrackActivationState(true, pack.PackDirectory), SoundtrackActivation.Read(engine));
        SoundtrackActivation.Disable(engine);
        // Disabling turns the pack off but keeps its path recorded.
        Assert.Equal(new SoundtrackActivationState(false, pack.PackDirectory), SoundtrackActivation.Read(engine));
    }
}
