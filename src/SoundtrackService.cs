/*
 * Imports a soundtrack pack of numbered PCM tracks from a ZIP file or a folder into a folder named
 * by its content hash under the game folder's msu1/companion-packs directory, and re-verifies
 * packs installed that way. ImportCoreAsync collects inputs through ZipInputs or FolderInputs,
 * which pass every path through SafeName and enforce entry and size limits, then checks track
 * names and PCM lengths. Holding an exclusive lock file, it copies and hashes each track and the
 * optional credit document into a random staging folder through CopyAsync. ContentId turns those
 * hashes into the folder name, which is also written to a JSON receipt that InspectInstalledAsync
 * later re-checks file by file. RejectLinks guards the source, target and staged paths against
 * symbolic links and junctions.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static partial class SoundtrackService
{
    /// <summary>
    /// Case-insensitive property matching lets receipts and the embedded catalog bind to the record
    /// parameters whatever their casing. Indentation only affects the written receipt.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Group 1 is the prefix and group 2 the track number. The greedy prefix runs to the last
    /// hyphen, so "a-b-07.pcm" gives prefix "a-b" and number 7.
    /// </summary>
    private static readonly Regex TrackName = new("^(.+)-([0-9]{1,5})\\.pcm$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public const string CatalogTitle = "Illusion of Gaia Orchestra";
    public const string Author = "OrchestraArranger";
    public const string Credit = "Orchestra pack by OrchestraArranger; individual performers and arrangers are credited in Artist Track Credit Link.docx.";
    public const string SourceListingUrl = "https://forum.example/soundtrack-pack";
    public const string SourceDownloadUrl = "https://downloads.example/soundtrack-pack.zip";
    public const string SourcePageUrl = "https://forum.example/soundtrack-pack";
    public const string DownloadUrl = "https://downloads.example/soundtrack-pack.zip";
    /// <summary>
    /// 256 MiB, the cap for any single file.
    /// </summary>
    public const long MaxTrackBytes = 256L << 20;
    /// <summary>
    /// 2 GiB, the cap for the ZIP file itself and for the summed expanded size of all entries.
    /// </summary>
    public const long MaxExpandedBytes = 2L << 30;
    /// <summary>
    /// Caps ZIP entries, or files plus folders walked in a source folder.
    /// </summary>
    private const int MaxEntries = 4096;
    private const string CreditsName = "Artist Track Credit Link.docx";
    private const string ReceiptName = "soundtrack-import.json";

    /// <summary>
    /// Passing the token to Task.Run as well means a token that is already cancelled yields a
    /// cancelled task without running the import.
    /// </summary>
    public static Task<SoundtrackImportResult> ImportAsync(string sourceZipOrFolder, string engineDirectory, IProgress<SoundtrackProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => ImportCoreAsync(sourceZipOrFolder, engineDirectory, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Steps run in this order: validate paths, read inputs, check names and sizes, take the lock,
    /// stage and hash, write the receipt, then move or reuse.
    /// </summary>
    private static async Task<SoundtrackImportResult> ImportCoreAsync(string source, string engineDirectory, IProgress<SoundtrackProgress>? progress, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        // Absolute throws for relative input, so every later Path.Combine produces a full path.
        source = Absolute(source);
        engineDirectory = Absolute(engineDirectory);
        RejectLinks(source);
        RejectLinks(engineDirectory);
        if (!Directory.Exists(engineDirectory)) throw new DirectoryNotFoundException("Select an existing game folder.");
        var parent = Path.Combine(engineDirectory, "msu1", "companion-packs");
        RejectLinks(parent);

        using FileStream? zipFile = File.Exists(source)
            ? new(source, FileMode.Open, FileAccess.Read, FileShare.Read)
            : null;
        // Folders skip this check. A file must end in .zip and be no larger than the expanded-size
        // limit.
        if (zipFile is not null && (!source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || zipFile.Length > MaxExpandedBytes))
            throw new InvalidDataException("Select a ZIP soundtrack no larger than 2 GiB, or a folder.");
        // leaveOpen is true because zipFile has its own using, and the archive is disposed first
        // since it was declared later.
        using var zip = zipFile is null ? null : new ZipArchive(zipFile, ZipArchiveMode.Read, true);
        var inputs = zip is null ? FolderInputs(source) : ZipInputs(zip);
        // Only .pcm entries become tracks. Any other file is ignored unless it is the credit
        // document.
        var tracksToUse = inputs.Where(x => x.Name.EndsWith(".pcm", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (tracksToUse.Length is < 1 or > 31) throw new InvalidDataException("The pack must contain 1–31 Gaia PCM tracks.");

        var tracks = new Dictionary<int, Input>();
        string? prefix = null;
        foreach (var input in tracksToUse)
        {
            // Only the file name is matched, so tracks may sit in subfolders. "x/pack-3.pcm" and
            // "y/pack-3.pcm" then clash as duplicates below.
            var m = TrackName.Match(Path.GetFileName(input.Name));
            if (!m.Success || !int.TryParse(m.Groups[2].Value, out var number) || number is < 1 or > 31)
                throw new InvalidDataException("Use Gaia track names such as iog_msu1-1.pcm (track numbers 1–31).");
            // The first prefix seen is kept, and later ones must equal it ignoring case.
            if (prefix is not null && !prefix.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Select one soundtrack pack; multiple PCM filename prefixes were found.");
            prefix = m.Groups[1].Value;
            // Numbers are compared as integers, so "p-1.pcm" and "p-01.pcm" are both track 1 and
            // are rejected.
            if (!tracks.TryAdd(number, input)) throw new InvalidDataException($"Duplicate soundtrack track {number}.");
            ValidatePcmLength(input.Size);
        }
        var credits = inputs.Where(x => Path.GetFileName(x.Name).Equals(CreditsName, StringComparison.OrdinalIgnoreCase)).ToArray();
        // 8 << 20 is 8 MiB. A credit document found in more than one folder counts as a duplicate.
        if (credits.Length > 1 || credits.Any(x => x.Size > 8 << 20)) throw new InvalidDataException("Duplicate or oversized soundtrack credit document.");
        // Total bytes to copy, used only for progress reporting.
        var total = tracks.Values.Sum(x => x.Size) + credits.Sum(x => x.Size);
        var completed = 0L;
        Directory.CreateDirectory(parent);
        // Checked again after creation because CreateDirectory could have resolved through a link
        // made in the meantime.
        RejectLinks(parent);
        var importLock = Path.Combine(parent, ".import.lock");
        RejectLinks(importLock);
        // FileShare.None makes a second concurrent import into the same parent fail to open the
        // lock with an IOException. The lock file is left in place afterward.
        using (new FileStream(importLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var stage = Path.Combine(parent, ".staging-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(stage) || File.Exists(stage)) throw new IOException("Soundtrack staging conflict.");
            Directory.CreateDirectory(stage);
            try
            {
                var verified = new List<Track>();
                foreach (var pair in tracks.OrderBy(x => x.Key))
                {
                    cancel.ThrowIfCancellationRequested();
                    var input = pair.Value;
                    using var stream = input.Open();
                    var header = new byte[8];
                    // ValidatePcmLength already guaranteed at least 12 bytes, so reading the
                    // 8-byte header only fails if the source shrank.
                    await stream.ReadExactlyAsync(header, cancel).ConfigureAwait(false);
                    if (!header.AsSpan(0, 4).SequenceEqual("MSU1"u8)) throw new InvalidDataException("Invalid MSU1 header: " + input.Name);
                    var loop = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                    // The loop point is a sample index, with 4 bytes per sample. For example, a
                    // size of 1,000,008 holds 250,000 samples, so the loop point must be below
                    // 250,000.
                    if (loop >= (input.Size - 8) / 4) throw new InvalidDataException("Loop starts beyond the PCM samples: " + input.Name);
                    // The header was already consumed from the stream, so it is passed as a prefix
                    // to be written and hashed first. The resulting hash therefore covers the
                    // whole file.
                    var sha = await CopyAsync(stream, header, input.Size, Path.Combine(stage, $"gaia-{pair.Key}.pcm"),
                        copied => progress?.Report(new("Importing", input.Name, completed + copied, total, verified.Count, tracks.Count)), cancel).ConfigureAwait(false);
                    completed += input.Size;
                    verified.Add(new(pair.Key, input.Size, loop, sha));
                }
                CreditFile? credit = null;
                if (credits.Length == 1)
                {
                    using var stream = credits[0].Open();
                    // The credit document has no header, so the prefix is empty.
                    var sha = await CopyAsync(stream, [], credits[0].Size, Path.Combine(stage, CreditsName),
                        copied => progress?.Report(new("Preserving credits", CreditsName, completed + copied, total, verified.Count, tracks.Count)), cancel).ConfigureAwait(false);
                    credit = new(CreditsName, credits[0].Size, sha);
                }
                var contentId = ContentId(verified, credit);
                var catalogId = RecognizeCatalog(verified, credit);
                var receipt = new Receipt(1, contentId, catalogId, [.. verified], credit);
                // Written as UTF-8 without a byte order mark and with a trailing newline. The
                // receipt is staged with the tracks, so it only appears in the final folder
                // together with them.
                await File.WriteAllTextAsync(Path.Combine(stage, ReceiptName), JsonSerializer.Serialize(receipt, Json) + "\n", new UTF8Encoding(false), cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                RejectLinks(parent);
                var final = Path.Combine(parent, contentId);
                // A folder with this name is accepted only if it verifies and its receipt carries
                // the same id. Otherwise nothing is replaced, and finally still removes the
                // staging copy.
                if (Directory.Exists(final) || File.Exists(final))
                {
                    var status = await InspectInstalledAsync(final, cancel).ConfigureAwait(false);
                    if (!status.IsValid || status.Result?.Sha256 != contentId)
                        throw new IOException("A conflicting soundtrack folder already exists. Existing files were left unchanged.");
                    progress?.Report(new("Already installed", "", total, total, tracks.Count, tracks.Count));
                    // Result is non-null here because a valid status always carries one.
                    return status.Result with { AlreadyInstalled = true };
                }
                // Renaming within the same parent publishes all files at once. After this, stage
                // no longer exists and finally deletes nothing.
                Directory.Move(stage, final);
                progress?.Report(new("Imported", "", total, total, tracks.Count, tracks.Count));
                return new(final, "gaia", tracks.Count, total, contentId, catalogId, false);
            }
            finally
            {
                // Runs on success, failure or cancellation. Links are checked before the recursive
                // delete so it cannot follow one.
                if (Directory.Exists(stage)) { RejectLinks(stage); Directory.Delete(stage, true); }
            }
        }
    }

    /// <summary>
    /// Returns only packs that verify. Broken or foreign folders are silently left out, and a
    /// missing parent gives an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<SoundtrackImportResult>> FindInstalledAsync(string engineDirectory, CancellationToken cancellationToken = default)
    {
        var parent = Path.Combine(Absolute(engineDirectory), "msu1", "companion-packs");
        RejectLinks(parent);
        var result = new List<SoundtrackImportResult>();
        if (!Directory.Exists(parent)) return result;
        // Taking 33 is enough to detect more than 32 folders without enumerating them all.
        var folders = Directory.EnumerateDirectories(parent).Take(33).ToArray();
        if (folders.Length > 32) throw new InvalidDataException("Too many imported soundtrack folders to verify.");
        foreach (var folder in folders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only 64 lowercase hex names, the form ContentId produces, are inspected. Staging
            // folders are skipped.
            if (!Regex.IsMatch(Path.GetFileName(folder), "^[0-9a-f]{64}$", RegexOptions.CultureInvariant)) continue;
            var status = await InspectInstalledAsync(folder, cancellationToken).ConfigureAwait(false);
            if (status.Result is not null && status.IsValid) result.Add(status.Result);
        }
        return result;
    }

    /// <summary>Verifies an installed pack against the receipt its import wrote: every file it
    /// lists with its size and SHA-256, no unlisted track, and the folder named by its content.</summary>
    public static async Task<SoundtrackStatus> InspectInstalledAsync(string folder, CancellationToken cancellationToken)
    {
        RejectLinks(folder);
        var receiptPath = Path.Combine(folder, ReceiptName);
        if (!File.Exists(receiptPath)) return new(false, "The pack has no import receipt.");
        Receipt? receipt;
        // Only malformed JSON becomes a status. I/O errors while reading propagate to the caller.
        try { receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(receiptPath), Json); }
        catch (JsonException) { return new(false, "The pack's import receipt is unreadable."); }
        if (receipt?.FormatVersion != 1 || receipt.Tracks is null || receipt.ContentId is null) return new(false, "Unsupported soundtrack import receipt.");
        // Recomputing the id from the listed entries means an edited size, loop point or hash in
        // the receipt no longer matches the folder name.
        if (receipt.ContentId != Path.GetFileName(folder) || ContentId(receipt.Tracks, receipt.Credits) != receipt.ContentId)
            return new(false, "The pack's receipt does not match its folder.");
        // File names are rebuilt from track numbers, the same pattern the import uses when
        // staging.
        var files = receipt.Tracks.Select(t => (Name: $"gaia-{t.Number}.pcm", t.Size, t.Sha256)).ToList();
        // Only stray .pcm files are rejected. Other unlisted files are not checked.
        if (Directory.EnumerateFiles(folder).Any(f => f.EndsWith(".pcm", StringComparison.OrdinalIgnoreCase) && files.All(x => x.Name != Path.GetFileName(f))))
            return new(false, "The pack holds PCM tracks its receipt does not list.");
        // The credit document is added after the stray-PCM check so that it is hashed but never
        // counted as a track.
        if (receipt.Credits is { } credits) files.Add((CreditsName, credits.Size, credits.Sha256));
        foreach (var (name, size, sha) in files)
        {
            var path = Path.Combine(folder, name);
            RejectLinks(path);
            // Checking the length first avoids hashing a file whose size has already changed.
            if (!File.Exists(path) || new FileInfo(path).Length != size) return new(false, name + " is missing or changed since import.");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 18, true);
            var buffer = new byte[1 << 18];
            for (int read; (read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;) hash.AppendData(buffer, 0, read);
            if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha) return new(false, name + " is missing or changed since import.");
        }
        // The byte total includes the credit document, matching the total the import reported.
        return new(true, $"Verified {receipt.Tracks.Length} tracks.",
            new(folder, "gaia", receipt.Tracks.Length, files.Sum(x => x.Size), receipt.ContentId, receipt.CatalogId));
    }

    private static List<Input> ZipInputs(ZipArchive zip)
    {
        if (zip.Entries.Count > MaxEntries) throw new InvalidDataException("Too many ZIP entries.");
        var inputs = new List<Input>();
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var expanded = 0L;
        foreach (var entry in zip.Entries)
        {
            var name = SafeName(entry.FullName);
            var directory = name.EndsWith('/');
            // The upper 16 bits hold a Unix file mode, and type 0xa000 marks a symbolic link. Bit
            // 0x0400 of the DOS attributes is the Windows reparse-point flag.
            var mode = (entry.ExternalAttributes >> 16) & 0xf000;
            if (mode == 0xa000 || (entry.ExternalAttributes & 0x0400) != 0) throw new InvalidDataException("ZIP links are not supported.");
            // Trailing slashes are trimmed, so "a/" and "a" collide. Matching ignores case, so
            // "A.pcm" and "a.pcm" also collide.
            if (!folders.Add(name.TrimEnd('/'))) throw new InvalidDataException("Duplicate ZIP path.");
            // checked turns an overflowing sum into an OverflowException instead of wrapping below
            // the limit.
            expanded = checked(expanded + entry.Length);
            if (entry.Length > MaxTrackBytes || expanded > MaxExpandedBytes) throw new InvalidDataException("Expanded soundtrack exceeds its size limit.");
            // entry.Open is stored unopened, and each stream is opened only when its track is
            // copied. Directory entries are validated but not returned.
            if (!directory) inputs.Add(new(name, entry.Length, entry.Open));
        }
        return inputs;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. The count includes folders as well as
    /// files, so deep empty trees also hit MaxEntries.
    /// </summary>
    private static List<Input> FolderInputs(string root)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Soundtrack source does not exist.");
        var inputs = new List<Input>();
        var stack = new Stack<string>();
        stack.Push(root);
        var count = 0;
        var expanded = 0L;
        while (stack.TryPop(out var directory))
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++count > MaxEntries) throw new InvalidDataException("Too many soundtrack files or folders.");
                // Links are rejected before Directory.Exists, so a linked folder is never pushed
                // and walked.
                RejectLinks(path);
                // The relative path with forward slashes is what SafeName and the track-name regex
                // see.
                var rel = SafeName(Path.GetRelativePath(root, path).Replace('\\', '/'));
                if (Directory.Exists(path)) stack.Push(path);
                else
                {
                    var length = new FileInfo(path).Length;
                    expanded = checked(expanded + length);
                    if (length > MaxTrackBytes || expanded > MaxExpandedBytes) throw new InvalidDataException("Soundtrack exceeds its size limit.");
                    // The opener re-checks links when it is called, since the path may have been
                    // replaced after enumeration.
                    inputs.Add(new(rel, length, () => { RejectLinks(path); return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 18, true); }));
                }
            }
        }
        return inputs;
    }

    private static string SafeName(string name)
    {
        name = name.Replace('\\', '/');
        var segments = name.TrimEnd('/').Split('/');
        // Rejects empty or over-512-character names, absolute paths, empty, "." or ".." segments,
        // segments ending in a space or dot, reserved characters and control characters. "music/"
        // passes as a directory, while "a//b" and "../x" fail.
        if (name.Length is > 512 or 0 || name.StartsWith('/') || segments.Any(p => p is "" or "." or ".." || p.EndsWith(' ') || p.EndsWith('.') || p.IndexOfAny([':', '\0', '<', '>', '"', '|', '?', '*']) >= 0 || p.Any(char.IsControl)))
            throw new InvalidDataException("Unsafe soundtrack archive path.");
        return name;
    }

    /// <summary>
    /// IsPathFullyQualified rejects drive-relative forms like "C:x" as well as relative ones.
    /// GetFullPath then collapses ".." segments.
    /// </summary>
    private static string Absolute(string path) => Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : throw new ArgumentException("Use an absolute path.");
    private static void RejectLinks(string path)
    {
        // Walks from the path up through every ancestor to the root. Parts that do not exist yet
        // have no link target and are not checked for attributes.
        for (var p = Path.GetFullPath(path); p is not null; p = Path.GetDirectoryName(p))
        {
            var file = new FileInfo(p);
            var folder = new DirectoryInfo(p);
            if (file.LinkTarget is not null || folder.LinkTarget is not null || ((File.Exists(p) || Directory.Exists(p)) && File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)))
                throw new InvalidDataException("Soundtrack paths must not contain symbolic links or junctions.");
        }
    }
    /// <summary>
    /// 12 bytes is the 8-byte header plus one 4-byte sample. A length of 1,000,010 fails because
    /// 1,000,002 is not divisible by 4.
    /// </summary>
    private static void ValidatePcmLength(long length) { if (length < 12 || length > MaxTrackBytes || (length - 8) % 4 != 0) throw new InvalidDataException("PCM must contain an MSU1 header and aligned 16-bit stereo samples (256 MiB maximum per track)."); }
    private static async Task<string> CopyAsync(Stream input, byte[] prefix, long expectedSize, string destination, Action<long> progress, CancellationToken cancel)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // CreateNew makes the copy fail rather than overwrite an existing staged file.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 18, true);
        await output.WriteAsync(prefix, cancel).ConfigureAwait(false);
        hash.AppendData(prefix);
        long done = prefix.Length;
        var buffer = new byte[1 << 18];
        for (int read; (read = await input.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0;)
        {
            // Fails as soon as the stream yields more bytes than the size recorded at scan time,
            // before those bytes are hashed or written.
            if (read > expectedSize - done) throw new InvalidDataException("Source soundtrack changed size during import.");
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
            done += read;
            progress(done);
        }
        // A shorter stream fails here, so a copy only succeeds at exactly the scanned size.
        if (done != expectedSize) throw new InvalidDataException("Truncated soundtrack file.");
        await output.FlushAsync(cancel).ConfigureAwait(false);
        // Flush(true) asks the OS to write to disk before the folder is moved into place.
        output.Flush(true);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
    private static string ContentId(IEnumerable<Track> tracks, CreditFile? credit)
    {
        var text = new StringBuilder("MSU1-COMPANION-V1\n");
        // Sorting by number makes the id independent of input order. Each line looks like
        // "3:1000008:0:<hash>".
        foreach (var t in tracks.OrderBy(x => x.Number)) text.Append(CultureInfo.InvariantCulture, $"{t.Number}:{t.Size}:{t.LoopStart}:{t.Sha256}\n");
        // The credit document's name is not hashed, only its size and hash.
        if (credit is not null) text.Append(CultureInfo.InvariantCulture, $"credits:{credit.Size}:{credit.Sha256}\n");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns null when no catalog resource is embedded or when no listed pack matches.
    /// </summary>
    private static string? RecognizeCatalog(IEnumerable<Track> verified, CreditFile? credit)
    {
        using var resource = typeof(SoundtrackService).Assembly.GetManifestResourceStream("soundtrack-catalog.json");
        if (resource is null) return null;
        var catalog = JsonSerializer.Deserialize<Catalog>(resource, Json);
        if (catalog?.FormatVersion != 1) throw new InvalidDataException("Unsupported soundtrack catalog.");
        var tracks = verified.OrderBy(x => x.Number).ToArray();
        // Record equality compares number, size, loop point and hash. Credits must also be equal,
        // including both being null.
        return catalog.Packs.FirstOrDefault(p => p.Tracks.OrderBy(x => x.Number).SequenceEqual(tracks) && p.Credits == credit)?.Id;
    }

    public sealed record Track(int Number, long Size, uint LoopStart, string Sha256);
    public sealed record CreditFile(string Name, long Size, string Sha256);
    public sealed record Receipt(int FormatVersion, string ContentId, string? CatalogId, Track[] Tracks, CreditFile? Credits);
    private sealed record Catalog(int FormatVersion, CatalogPack[] Packs);
    private sealed record CatalogPack(string Id, string Title, string Author, Track[] Tracks, CreditFile? Credits);
    /// <summary>
    /// Open is called once per input during copying, and each caller disposes the stream it gets.
    /// </summary>
    private sealed record Input(string Name, long Size, Func<Stream> Open);
}
