using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Telemetry;

/// <summary>Saved runs in one folder. Each stays a zip of a metadata JSON and one raw float buffer, so it can be opened, copied, or handed over as a single file.</summary>
public sealed partial class RunStore
{
    public event Action? Changed;

    public const string Extension = ".rcrun";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // Id to file, so listing doesn't re-read every file; the telemetry is only decompressed when a run is loaded.
    private readonly ConcurrentDictionary<string, (RunMeta Meta, string Path)> _index = new();
    public string Directory { get; }

    // The folders videos are looked for in, the current one first; empty means just the default one.
    private string[] _videoFolders = Array.Empty<string>();

    /// <summary>The folder new videos go to: the current one, or the default store folder if none was set.</summary>
    public string VideoDirectory => _videoFolders.Length == 0 ? DefaultVideoDirectory : _videoFolders[0];

    /// <summary>The folders a video could be in, the current one first.</summary>
    public IReadOnlyList<string> VideoDirectories =>
        _videoFolders.Length == 0 ? [DefaultVideoDirectory] : _videoFolders;

    public string DefaultVideoDirectory => Path.Combine(Directory, "video");

    /// <summary>Set where videos are looked for: the current folder first, then the others and the default one, each only once.</summary>
    public void UseVideoFolders(string current, IEnumerable<string> alsoLookIn)
    {
        var folders = new List<string> { current };
        foreach (var folder in alsoLookIn.Append(DefaultVideoDirectory))
            if (!folders.Any(f => string.Equals(TrimFolder(f), TrimFolder(folder), StringComparison.OrdinalIgnoreCase)))
                folders.Add(folder);
        _videoFolders = folders.ToArray();
    }

    /// <summary>The first stored copy of a run's video, or null if there is none.</summary>
    public string? VideoPath(RunMeta meta) => VideoCopies(meta).FirstOrDefault();

    /// <summary>Every existing copy of a run's video, searched by file name in each video folder.</summary>
    public IEnumerable<string> VideoCopies(RunMeta meta)
    {
        if (string.IsNullOrEmpty(meta.VideoFile)) { yield break; }
        var name = Path.GetFileName(meta.VideoFile);
        if (name.Length == 0) { yield break; }
        foreach (var folder in VideoDirectories)
        {
            var path = Path.Combine(folder, name);
            if (File.Exists(path)) { yield return path; }
        }
    }

    public RunStore(string directory)
    {
        Directory = directory;
        System.IO.Directory.CreateDirectory(directory);
        foreach (var f in System.IO.Directory.EnumerateFiles(directory, $"*{Extension}"))
            try
            {
                var meta = ReadMeta(f);
                _index[meta.Id] = (meta, f);
            }
            catch (Exception) { }
    }

    public IReadOnlyList<RunMeta> List() => _index.Values.Select(v => v.Meta).OrderByDescending(m => m.RecordedUtc).ToList();

    /// <summary>The newest recording (not imports); unlike List()[0] this ignores imported runs, which can be newer.</summary>
    public RunMeta? LastRecorded() => List().Where(m => m.Source == "recorded").MaxBy(m => m.RecordedUtc);

    public RunMeta? GetMeta(string id) => _index.TryGetValue(id, out var v) ? v.Meta : null;
    public string? GetPath(string id) => _index.TryGetValue(id, out var v) ? v.Path : null;
    public Run? Load(string id) => _index.TryGetValue(id, out var v) ? Read(v.Path) : null;

    public RunMeta Save(Run run)
    {
        var meta = run.Meta;
        var path = _index.TryGetValue(meta.Id, out var v) ? v.Path : Path.Combine(Directory, FileNameFor(meta));
        Write(run, path);
        _index[meta.Id] = (meta, path);
        Changed?.Invoke();
        return meta;
    }

    /// <summary>Edit a stored run's metadata and save the run again.</summary>
    public RunMeta? UpdateMeta(string id, Action<RunMeta> edit)
    {
        var run = Load(id);
        if (run is null) { return null; }
        edit(run.Meta);
        return Save(run);
    }

    public bool Delete(string id)
    {
        // The video goes with the run.
        if (!_index.TryRemove(id, out var v)) { return false; }
        File.Delete(v.Path);
        // Through VideoCopies rather than VideoPath, so a copy in every searched folder goes.
        foreach (var copy in VideoCopies(v.Meta).ToList())
            try { File.Delete(copy); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Bring in a run made elsewhere, stored as a reference run. A run already stored is returned as it is.
    /// The sender's video file and setup help are dropped, and their driver card is kept only once sanitised and only if anything is left.
    /// </summary>
    public RunMeta Import(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        copy.Position = 0;
        var run = Read(copy);
        if (_index.TryGetValue(run.Meta.Id, out var existing)) { return existing.Meta; }
        run.Meta.Source = "imported";
        run.Meta.IsReference = true;
        run.Meta.VideoFile = null;
        run.Meta.SetupHelp = null;
        var card = run.Meta.Card?.Sanitised();
        run.Meta.Card = card is null || card.IsEmpty ? null : card;
        return Save(run);
    }

    /// <summary>
    /// Write a stored run out for someone else. The metadata is rewritten without setup help and, unless the run was itself imported,
    /// with the given driver card (or none if it's empty); every other entry is copied across unchanged.
    /// </summary>
    public void ExportTo(string id, DriverCard? card, Stream output)
    {
        using var source = ZipFile.OpenRead(GetPath(id) ?? throw new FileNotFoundException("No such run.", id));
        var meta = ReadMeta(source);
        if (meta.Source != "imported") { meta.Card = card is null || card.IsEmpty ? null : card; }
        meta.SetupHelp = null;
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        using (var meta_stream = zip.CreateEntry("meta.json", CompressionLevel.Optimal).Open())
            JsonSerializer.Serialize(meta_stream, meta, Json);
        foreach (var entry in source.Entries.Where(e => e.FullName != "meta.json"))
        {
            using var from = entry.Open();
            using var to = zip.CreateEntry(entry.FullName, CompressionLevel.Optimal).Open();
            from.CopyTo(to);
        }
    }

    /// <summary>When a stored run's recording ended: its start plus the last Clock sample; null if that can't be read.</summary>
    public DateTime? RecordingEndUtc(string id)
    {
        var path = GetPath(id);
        if (path is null) { return null; }
        try { using var stream = File.OpenRead(path); return RecordingEnd(stream); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        { return null; }
    }
    // Read the buffer channel by channel up to the Clock column (it's channel-major) and add its last value to the recording start; null where there's no Clock column or no usable value.
    public static DateTime? RecordingEnd(Stream input)
    {
        using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        var meta = ReadMeta(zip);
        int count = meta.SampleCount, clock = Array.IndexOf(meta.Channels, nameof(Ch.Clock));
        if (count <= 0 || clock < 0 || count > 5_000_000 || meta.Channels.Length > 512) { return null; }
        using var data = (zip.GetEntry("data.bin") ?? throw new InvalidDataException("Run file has no data.bin."))
            .Open();
        var last = new float[count];
        for (int c = 0; c <= clock; c++) { data.ReadExactly(MemoryMarshal.AsBytes(last.AsSpan())); }
        return double.IsFinite(last[^1]) && last[^1] >= 0 ? meta.RecordedUtc.AddSeconds(last[^1]) : null;
    }

    private static string FileNameFor(RunMeta m)
    {
        var slug = Slug().Replace($"{m.Game}-{m.Location}-{m.Stage}".ToLowerInvariant(), "-").Trim('-');
        if (slug.Length > 60) { slug = slug[..60]; }
        return $"{slug}_{m.RecordedUtc:yyyyMMdd-HHmmss}_{m.Id[..8]}{Extension}";
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex Slug();

    public static void Write(Run run, string path)
    {
        var tmp = path + ".tmp";
        using (var f = File.Create(tmp)) { Write(run, f); }
        File.Move(tmp, path, overwrite: true);
    }

    public static void Write(Run run, Stream output)
    {
        run.Meta.SampleCount = run.Count;
        // Beyond the core channels, one that's zero all through stores nothing and isn't named; reading fills it back in with zeros.
        var written = Enumerable.Range(0, run.Data.Length).Where(c => c < Channels.CoreCount || Array.Exists(run.Data[c], v => v != 0f)).ToArray();
        run.Meta.Channels = written.Select(c => Channels.Names[c]).ToArray();
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        using (var meta = zip.CreateEntry("meta.json", CompressionLevel.Optimal).Open())
            JsonSerializer.Serialize(meta, run.Meta, Json);
        using var data = zip.CreateEntry("data.bin", CompressionLevel.Optimal).Open();
        foreach (var c in written) { data.Write(MemoryMarshal.AsBytes(run.Data[c].AsSpan())); }
    }

    /// <summary>Read one run's metadata without decompressing the telemetry behind it; used to list a folder.</summary>
    public static RunMeta ReadMeta(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return ReadMeta(zip);
    }

    private static RunMeta ReadMeta(ZipArchive zip)
    {
        var entry = zip.GetEntry("meta.json") ?? throw new InvalidDataException("Not a JalriTix run file (no meta.json).");
        using var meta = entry.Open();
        return JsonSerializer.Deserialize<RunMeta>(meta, Json) ?? throw new InvalidDataException("Empty run metadata.");
    }

    public static Run Read(string path)
    {
        using var file = File.OpenRead(path);
        return Read(file);
    }

    public static Run Read(Stream input)
    {
        using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        var meta = ReadMeta(zip);
        var data = zip.GetEntry("data.bin") ?? throw new InvalidDataException("Run file has no data.bin.");
        int n = meta.SampleCount;
        if (n < 0 || n > 5_000_000 || meta.Channels.Length > 512) { throw new InvalidDataException("Run file has an implausible size."); }

        // Every known channel gets an array; ones the file doesn't carry stay zero, and unknown names in the file are skipped.
        var arrays = new float[Channels.Count][];
        for (int c = 0; c < arrays.Length; c++)
        { arrays[c] = new float[n]; }

        using var reader = data.Open();
        var scratch = new float[n];
        foreach (var name in meta.Channels)
        {
            reader.ReadExactly(MemoryMarshal.AsBytes(scratch.AsSpan()));
            if (Enum.TryParse<Ch>(name, out var ch)) { scratch.CopyTo(arrays[(int)ch], 0); }
        }
        meta.Channels = Channels.Names;
        var run = new Run(meta, arrays);
        GroundSpeed.Apply(run);
        GroundAcceleration.Apply(run);
        run.Signs = AccelerationSigns.Apply(run);
        return run;
    }

    internal static string TrimFolder(string folder) => folder.TrimEnd('\\', '/');
}
