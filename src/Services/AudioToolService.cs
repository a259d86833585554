using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// What one run is doing. The page polls it, so there is no need to hold the request open while
/// ffmpeg churns through a whole film.
/// </summary>
public class AudioJob
{
    /// <summary>The item, without dashes.</summary>
    public string ItemId { get; set; } = string.Empty;

    /// <summary>Its name, for the list.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>running, done or failed.</summary>
    public string State { get; set; } = "running";

    /// <summary>0 to 100.</summary>
    public int Percent { get; set; }

    /// <summary>When it started, for the order of the list.</summary>
    public DateTime Started { get; set; }

    /// <summary>Why it failed, one line.</summary>
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// The rules of the audio tool that can be told apart from the machinery: which file a track
/// belongs to, what an upload is allowed to be, how a shift and a preset become ffmpeg filters.
/// </summary>
public static partial class AudioRules
{
    /// <summary>Shifts beyond this are a typo. Half a minute either way is already past argument.</summary>
    public const int MaxShiftMs = 30000;

    /// <summary>Eight gigabytes. A film in a lossless language is nowhere near this.</summary>
    public const long MaxUploadBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>Containers an upload can be. Anything else holds no audio at all.</summary>
    public static readonly string[] UploadTypes =
        ["mka", "m4a", "aac", "ac3", "eac3", "dts", "flac", "mp3", "opus", "ogg", "wav", "mkv", "mp4"];

    /// <summary>Presets, in the order the page lists them.</summary>
    public static readonly string[] Presets = ["voice", "loudness", "night", "bass"];

    /// <summary>The audio containers Jellyfin will use as an extra track beside a video.</summary>
    public static readonly string[] AudioExtensions = [".mka", ".m4a", ".aac", ".ac3", ".eac3", ".dts", ".flac", ".mp3", ".opus", ".ogg", ".wav"];

    /// <summary>
    /// A language code exactly as ffprobe reports it: three lower case letters, nothing else.
    /// Matroska has no country part in it, so <c>de-DE</c> is not one.
    /// </summary>
    [GeneratedRegex("^[a-z]{3}$")]
    private static partial Regex LanguagePattern();

    /// <summary>
    /// Keeps letters, digits, spaces, plus and minus; dots are dropped, so a title cannot add extra
    /// name parts that Jellyfin would read as the language.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N} +\-]")]
    private static partial Regex TitleJunk();

    /// <summary>
    /// Checks a language the user typed and puts it into the normal form. Anything that is not
    /// exactly three letters becomes <c>und</c> rather than being trimmed into one.
    /// A partial fix turns an unknown track into a German or English one, and the track is read
    /// as a language it never declared.
    /// </summary>
    public static string Language(string? value)
    {
        // A null becomes empty and fails the pattern, so null, blank and "DE-de" all come out as
        // "und".
        var language = (value ?? string.Empty).Trim().ToLowerInvariant();
        return LanguagePattern().IsMatch(language) ? language : "und";
    }

    /// <summary>Keeps only the characters that belong on a sidecar file name.</summary>
    public static string Title(string? value)
    {
        var cleaned = TitleJunk().Replace(value ?? string.Empty, string.Empty).Trim();
        // Cut to 40 characters, then trimmed again so the cut does not leave a trailing space in
        // the file name.
        return cleaned.Length <= 40 ? cleaned : cleaned[..40].Trim();
    }

    /// <summary>
    /// The file an extra track gets: the video's own name, then a title if there is one, then a
    /// counter past the first, then the language. Jellyfin picks the language out of the name,
    /// so this is what makes the new track show up labelled instead of "und".
    /// </summary>
    public static string FileName(string video, string language, string title, int counter)
    {
        var label = title.Length > 0 ? "." + title : string.Empty;
        // Counter 1 adds nothing and 2 adds " 2", so a second German export of "Film.mkv" becomes
        // "Film 2.deu.mka".
        var nummer = counter > 1 ? " " + counter.ToString(CultureInfo.InvariantCulture) : string.Empty;
        return Path.GetFileNameWithoutExtension(video) + label + nummer + "." + language + ".mka";
    }

    /// <summary>
    /// Delays when asked to come later, trims when asked to come earlier. asetpts goes with it,
    /// or the file keeps its old clock and gets cut off at its old end.
    /// </summary>
    public static string Shift(int ms) => ms switch
    {
        > 0 => "adelay=" + ms.ToString(CultureInfo.InvariantCulture) + ":all=1",
        < 0 => "atrim=start=" + (-ms / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + ",asetpts=PTS-STARTPTS",
        _ => string.Empty,
    };

    /// <summary>What a preset does to the sound, as one ffmpeg filter chain.</summary>
    public static string Preset(string preset) => preset switch
    {
        // Lifts the speech of a quiet dialogue track above the music and dynamics people complain
        // about. Not a real dialogue detector; that needs a model, not a filter.
        "voice" => "highpass=f=90,equalizer=f=2800:t=q:w=1.2:g=5,acompressor=threshold=-22dB:ratio=3:attack=8:release=250,dynaudnorm=f=250:g=11",
        // Brings the track to an even loudness of -16 LUFS.
        "loudness" => "loudnorm=I=-16:TP=-1.5:LRA=11",
        // For listening at low volume or when the neighbours are asleep.
        "night" => "acompressor=threshold=-28dB:ratio=6:attack=5:release=300:makeup=4,dynaudnorm=f=200:g=9,alimiter=limit=0.9",
        "bass" => "bass=g=6:f=90,alimiter=limit=0.95",
        _ => string.Empty,
    };

    /// <summary>The name a preset lends a track that had none.</summary>
    public static string PresetTitle(string preset) => preset switch
    {
        "voice" => "Sprache klarer",
        "loudness" => "Lautstaerke angeglichen",
        "night" => "Nachtmodus",
        "bass" => "Mehr Bass",
        _ => string.Empty,
    };

    /// <summary>
    /// Whether <paramref name="file"/> is one of ours to overwrite: it sits in the video's
    /// folder, its name starts with the video's own name and a dot, or a space and a counter,
    /// and it has an audio extension.
    /// </summary>
    public static bool Owned(string video, string file)
    {
        var folder = Path.GetDirectoryName(video);
        return folder != null
            && string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFullPath(folder), StringComparison.Ordinal)
            && (Path.GetFileName(file).StartsWith(Path.GetFileNameWithoutExtension(video) + ".", StringComparison.Ordinal)
                || Regex.IsMatch(Path.GetFileName(file), "^" + Regex.Escape(Path.GetFileNameWithoutExtension(video)) + @" [0-9]+\."))
            && AudioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());
    }

    /// <summary>
    /// Builds the -af chain: the shift first, so a delayed track is read against the final
    /// picture before a preset reshapes it.
    /// </summary>
    public static string Filters(int shiftMs, string preset)
    {
        // Empty parts are dropped, so with no shift and no preset the chain is empty and the
        // caller copies the audio instead of re-encoding it.
        var parts = new[] { Shift(shiftMs), Preset(preset) }.Where(p => p.Length > 0).ToList();
        return string.Join(",", parts);
    }
}

/// <summary>
/// Turns a film's audio over: names it, shifts it, lends it a preset, or exports a track of its
/// own. ffmpeg does the work and Jellyfin keeps the original, so an exported track only appears
/// once the library scan has found it.
/// </summary>
public sealed class AudioToolService
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly IMediaSourceManager _sources;
    private readonly IMediaEncoder _encoder;
    private readonly IProviderManager _providers;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<AudioToolService> _logger;
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly ConcurrentDictionary<string, AudioJob> _jobs = new(StringComparer.Ordinal);

    /// <summary>
    /// The dependency injection gives this one its arguments.
    /// </summary>
    public AudioToolService(
        IApplicationPaths paths,
        ILibraryManager library,
        IMediaSourceManager sources,
        IMediaEncoder encoder,
        IProviderManager providers,
        IFileSystem fileSystem,
        ILogger<AudioToolService> logger)
    {
        _paths = paths;
        _library = library;
        _sources = sources;
        _encoder = encoder;
        _providers = providers;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>Inside the plugin's own folder, so an upload does not litter the library.</summary>
    public string UploadFolder() => Path.Combine(_paths.PluginConfigurationsPath, "BetterJellyfin", "AudioUpload");

    /// <summary>What is running or ran recently.</summary>
    public IEnumerable<AudioJob> Jobs() => _jobs.Values.OrderByDescending(j => j.Started).Take(20);

    /// <summary>
    /// The item, as a video, only if it is one of those and its file is right here to be read.
    /// </summary>
    public Video? Item(string id, out string problem)
    {
        problem = string.Empty;
        // A malformed id, an unknown id, a non-video item and a virtual item all end here with the
        // same message.
        if (!Guid.TryParse(id, out var guid) || (_library.GetItemById(guid) as Video) is not { IsVirtualItem: false } found)
        {
            problem = "Das ist kein Film und keine Folge.";
            return null;
        }

        // Shortcuts and .strm files only point to media elsewhere, so there is no local folder to
        // write a sidecar into.
        if (found.IsShortcut || string.IsNullOrEmpty(found.Path) || !File.Exists(found.Path) || found.Path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase))
        {
            problem = "Das geht nur bei Dateien, die auf diesem Server liegen.";
            return null;
        }

        return found;
    }

    /// <summary>
    /// Every audio stream the file declares, including ones in extra files, with whether its
    /// file neighbours the video (and so can be renamed or removed) rather than sits in the
    /// container.
    /// </summary>
    public List<object> Tracks(Video video)
    {
        var source = _sources.GetStaticMediaSources(video, false).FirstOrDefault();
        // With no media source this gives an empty list rather than an error.
        return (source?.MediaStreams ?? Array.Empty<MediaStream>())
            .Where(s => s.Type == MediaStreamType.Audio)
            .Select(s => (object)new
            {
                s.Index,
                s.DisplayTitle,
                s.Language,
                s.Codec,
                s.Channels,
                s.IsExternal,
                ownfile = s.IsExternal && s.Path is { } path && AudioRules.Owned(video.Path, path),
                s.IsDefault,
            })
            .ToList();
    }

    /// <summary>The track the client picked, looked up again so the file is not taken on trust.</summary>
    private MediaStream? Stream(Video video, int index)
    {
        var source = _sources.GetStaticMediaSources(video, false).FirstOrDefault();
        return source?.MediaStreams is { } streams
            ? streams.FirstOrDefault(s => s.Type == MediaStreamType.Audio && s.Index == index) : null;
    }

    /// <summary>
    /// The file an extra track would get, counting up past any file that already holds the
    /// name, so an export never overwrites an unrelated track or another export.
    /// </summary>
    private string Target(Video video, string language, string title)
    {
        var folder = Path.GetDirectoryName(video.Path)!;
        // There is no upper bound; the loop counts up until it finds a free name.
        for (var counter = 1; ; counter++)
        {
            var candidate = Path.Combine(folder, AudioRules.FileName(video.Path, language, title, counter));
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Looks after itself from here: short checks only, then the work, which gets a task of its
    /// own. Null on success, otherwise the sentence that goes up to the page.
    /// </summary>
    public string? Start(Video video, string? input, int? streamIndex, string language, string title, int shiftMs, string preset)
    {
        // Keyed by the item id without dashes, so one film can have only one running job; a
        // finished or failed entry is simply overwritten by the next start.
        if (_jobs.TryGetValue(video.Id.ToString("N"), out var running) && running.State == "running")
        {
            return "Für diesen Titel läuft schon eine Bearbeitung.";
        }

        // The first audio stream of whatever ffmpeg opens. Mapping by position keeps this to
        // one code path for the container's tracks and for an uploaded file's.
        var args = new List<string> { "-hide_banner", "-nostdin", "-y" };
        if (input != null)
        {
            args.AddRange(["-i", input, "-map", "0:a:0"]);
        }
        else
        {
            // The request names the stream by index. A track in its own file is opened on its
            // own and mapped by position; a track in the container is mapped by its index.
            var stream = streamIndex is { } index ? Stream(video, index) : null;
            if (stream is null)
            {
                return "Diese Tonspur gibt es nicht mehr.";
            }

            if (stream.IsExternal && stream.Path is { } sibling)
            {
                args.AddRange(["-i", sibling, "-map", "0:a:0"]);
            }
            else
            {
                // A track inside the container is addressed by its absolute stream index, for
                // example 0:2, and not by its position among the audio tracks.
                args.AddRange(["-i", video.Path, "-map", "0:" + stream.Index.ToString(CultureInfo.InvariantCulture)]);
            }

            // A track left as "und" keeps the language it already declared.
            if (language == "und" && AudioRules.Language(stream.Language) is var reuse)
            {
                language = reuse;
            }
        }
        var filter = AudioRules.Filters(shiftMs, preset);
        if (filter.Length == 0)
        {
            // Nothing is asked of the sound, so it is not re-encoded: the fastest and the most
            // faithful copy.
            args.AddRange(["-c:a", "copy"]);
        }
        else
        {
            // A preset works in stereo and mixes 5.1 or 7.1 down; a plain shift keeps the
            // channel count it had.
            if (preset.Length > 0)
            {
                // Downmixes to stereo after the filter chain, so 5.1 or 7.1 input comes out as two
                // channels.
                args.AddRange(["-ac", "2"]);
            }

            // A shift alone keeps its channels and gets the higher bitrate, so 5.1 still has room
            // after re-encoding; a preset output is stereo, so 256k is enough.
            args.AddRange(["-af", filter, "-c:a", "aac", "-b:a", preset.Length > 0 ? "256k" : "448k"]);
        }

        string target;
        try
        {
            // Picked before the job starts; a file that appears under the same name during the
            // encode is not checked again, and File.Move then throws an IOException, which marks
            // the job as failed.
            target = Target(video, language, title);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "Der Ordner des Videos ist nicht lesbar.";
        }

        Directory.CreateDirectory(UploadFolder());
        var temp = Path.Combine(UploadFolder(), Guid.NewGuid().ToString("N") + ".mka");
        // The language tag goes on the first output audio stream, the only one mapped. Matroska is
        // forced because the temp name alone would otherwise decide the container.
        args.AddRange(["-metadata:s:a:0", "language=" + language, "-progress", "pipe:1", "-nostats", "-f", "matroska", temp]);

        var job = new AudioJob { ItemId = video.Id.ToString("N"), Title = video.Name, Started = DateTime.UtcNow };
        // Registered before the task starts, so a second Start for the same item that comes in
        // before the run reaches the semaphore is already turned away.
        _jobs[job.ItemId] = job;
        _ = Task.Run(() => Run(video, job, args, temp, target, input));
        return null;
    }

    /// <summary>
    /// One at a time: each job already uses every core ffmpeg can get, and two films worked on
    /// at once would only split the disk head between them. The wait is visible in the job's
    /// state, which stays running from the moment it is started.
    /// </summary>
    private async Task Run(Video video, AudioJob job, List<string> args, string temp, string target, string? input)
    {
        // Jobs queue here, not in Start; a queued job already shows as running with 0 percent
        // until it gets the semaphore.
        await _one.WaitAsync().ConfigureAwait(false);
        try
        {
            var start = new ProcessStartInfo(_encoder.EncoderPath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            args.ForEach(start.ArgumentList.Add);

            using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg ließ sich nicht starten.");

            // The whole error output is asked for by one read at the end. Reading the two streams
            // in turn would deadlock a run whose errors outgrow the pipe buffer, ffmpeg waiting
            // for a reader that is waiting for it.
            var errors = process.StandardError.ReadToEndAsync();
            // RunTimeTicks is in 100 ns ticks, so dividing by ten gives microseconds to compare
            // with out_time_us; a two-hour film is 72,000,000,000 ticks, or 7,200,000,000 us. With
            // no runtime the total is 0 and the percent stays at 0 until the end.
            var total = (video.RunTimeTicks ?? 0) / 10.0;
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                // out_time_us counts what has been encoded so far, in microseconds; the duration
                // is in ticks of 100 nanoseconds, so a tenth of it is microseconds as well.
                if (total > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                    && double.TryParse(line.AsSpan(12), NumberStyles.Float, CultureInfo.InvariantCulture, out var us))
                {
                    // 99 until the file is in place, or the page could re-request the track
                    // list a hair before Jellyfin has found the new file.
                    job.Percent = (int)Math.Clamp(us / total * 100.0, 0, 99);
                }
            }

            await process.WaitForExitAsync().ConfigureAwait(false);
            var log = await errors.ConfigureAwait(false);

            // A nonzero exit, a missing output or an empty output all count as failure; the
            // message carries only the last non-empty stderr line, cut to 200 characters, so the
            // page gets one readable line.
            if (process.ExitCode != 0 || !File.Exists(temp) || new FileInfo(temp).Length == 0)
            {
                var tail = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? string.Empty;
                throw new InvalidOperationException("ffmpeg meldet: " + (tail.Length > 200 ? tail[..200] : tail));
            }

            // The encode goes to a temp file in the plugin folder and only moves beside the video
            // once it succeeded, so a failed or half-written run never leaves a sidecar the
            // library scan would pick up.
            File.Move(temp, target);
            job.Percent = 100;
            job.State = "done";

            // The scan that lets Jellyfin find a track it has never seen.
            _providers.QueueRefresh(video.Id, new MetadataRefreshOptions(new DirectoryService(_fileSystem))
            {
                MetadataRefreshMode = MetadataRefreshMode.FullRefresh,
                ImageRefreshMode = MetadataRefreshMode.ValidationOnly,
                ReplaceAllMetadata = false,
                ReplaceAllImages = false,
            }, RefreshPriority.Normal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            job.State = "failed";
            job.Error = e is UnauthorizedAccessException ? "Jellyfin darf im Ordner des Videos nicht schreiben." : e.Message;
            _logger.LogWarning(e, "Better-Jellyfin: Tonspur für {Item} nicht angelegt", video.Name);
        }
        finally
        {
            // Runs on success and failure alike: after a successful move the temp file is gone and
            // the delete does nothing, and an uploaded input is removed either way so uploads do
            // not pile up.
            TryDelete(temp);
            if (input != null)
            {
                TryDelete(input);
            }

            // Released in finally so a failed run cannot keep every later job waiting at
            // WaitAsync.
            _one.Release();
        }
    }

    /// <summary>A file that is already gone is what was asked for.</summary>
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ignore) when (ignore is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Takes an extra track back off the film, if its file is the film's own kind of file. The
    /// rest is Jellyfin's: it notices the file is gone on its next scan.
    /// </summary>
    public string? Remove(Video video, int index)
    {
        // The stream is looked up again on the server and must be an external file the video owns,
        // so an index sent by the client can never delete the video or another item's file.
        if (Stream(video, index) is not { IsExternal: true, Path: { } file } || !AudioRules.Owned(video.Path, file))
        {
            return "Nur zusätzliche Tonspurdateien neben dem Video lassen sich entfernen.";
        }

        try
        {
            File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "Die Datei ließ sich nicht löschen: " + e.Message;
        }

        Refresh(video);
        return null;
    }

    /// <summary>Gives an extra track a new name and so a new language, by renaming its file.</summary>
    public string? Rename(Video video, int index, string language, string title)
    {
        if (Stream(video, index) is not { IsExternal: true, Path: { } file } || !AudioRules.Owned(video.Path, file))
        {
            return "Nur zusätzliche Tonspurdateien lassen sich umbenennen. Eingebaute Spuren stecken im Video.";
        }

        try
        {
            // Target() works off the video's name, which stays what it is: only the sibling that
            // is asked after gets the new language and label in its name.
            var target = Target(video, language, title);
            // The counter in Target only checked the .mka name, so the original extension is put
            // back here; a file that already holds that name makes Move throw, which is reported
            // as an error.
            File.Move(file, Path.ChangeExtension(target, Path.GetExtension(file)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "Die Datei ließ sich nicht umbenennen: " + e.Message;
        }

        Refresh(video);
        return null;
    }

    /// <summary>Asks for the sidecar scan that a rename or a removal needs to show up.</summary>
    private void Refresh(Video video) => _providers.QueueRefresh(
        video.Id,
        new MetadataRefreshOptions(new DirectoryService(_fileSystem))
        {
            MetadataRefreshMode = MetadataRefreshMode.FullRefresh,
            ImageRefreshMode = MetadataRefreshMode.ValidationOnly,
            ReplaceAllMetadata = false,
            ReplaceAllImages = false,
        },
        RefreshPriority.Normal);
}
