// Bearbeitet Tonspuren: verschieben, verbessern, hochgeladene Spuren beifügen, entfernen und umbenennen.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Request body shared by Work and Rename; Rename reads only Language and Title from it.
/// </summary>
public class AudioWorkInput
{
    // Index: die eigene Spur; sonst liegt eine hochgeladene Datei bereit
    public int? Index { get; set; }

    // Kennung der hochgeladenen Datei
    public string? Upload { get; set; }

    public string? Language { get; set; }

    public string? Title { get; set; }

    // Versatz in Millisekunden
    public int ShiftMs { get; set; }

    /// <summary>
    /// Null or empty means no enhancement; any other value must appear in AudioRules.Presets, or
    /// Work rejects the request.
    /// </summary>
    public string? Preset { get; set; }
}

[ApiController]
[Route("BetterJellyfin/Audio")]
[Authorize(Policy = "RequiresElevation")]
public class AudioToolsController : ControllerBase
{
    /// <summary>
    /// Service behind every endpoint: it resolves items, lists tracks and jobs, and starts, removes
    /// or renames tracks.
    /// </summary>
    private readonly Services.AudioToolService _tools;

    public AudioToolsController(Services.AudioToolService tools)
    {
        _tools = tools;
    }

    // Die Tonspuren eines Eintrags samt der Arbeiten daran.
    [HttpGet("{id}")]
    public ActionResult<object> Tracks([FromRoute] string id)
    {
        // Item returns null and fills error when the id cannot be resolved, and that error text is
        // passed straight back to the caller.
        var video = _tools.Item(id, out var error);
        if (video == null)
        {
            return new { Success = false, Error = error };
        }

        return new
        {
            Success = true,
            Tracks = _tools.Tracks(video),
            Jobs = _tools.Jobs().Where(j => j.ItemId == video.Id.ToString("N"))
        };
    }

    // Nimmt eine hochgeladene Datei in Stücken entgegen.
    [HttpPost("Upload")]
    [RequestSizeLimit(16777216L)]
    public async Task<ActionResult<object>> Upload([FromQuery] string? token, [FromQuery] string? ext, [FromQuery] long offset, CancellationToken cancel)
    {
        // A missing extension becomes an empty string, and the comparison is lowercase, so "MKA"
        // and "mka" are treated alike.
        if (!Services.AudioRules.UploadTypes.Contains((ext ?? string.Empty).ToLowerInvariant()))
        {
            return new { Success = false, Error = "Diese Dateiart wird nicht angenommen." };
        }

        // Weitere Stücke werden unter dem Namen des ersten angehängt.
        var name = offset != 0 ? token ?? string.Empty : Guid.NewGuid().ToString("N");
        // A first chunk (offset 0) gets a fresh GUID; later chunks reuse the client's token, which
        // must be exactly 32 hex digits, so only such names reach Path.Combine.
        if (!Guid.TryParseExact(name, "N", out _))
        {
            return new { Success = false, Error = "Das Hochladen wurde unterbrochen." };
        }

        Directory.CreateDirectory(_tools.UploadFolder());
        var path = Path.Combine(_tools.UploadFolder(), name + ".upload");
        // Offset 0 creates or truncates the file, while a nonzero offset opens an existing one,
        // and FileMode.Open throws if that file is not there.
        await using (var stream = new FileStream(path, offset != 0 ? FileMode.Open : FileMode.Create, FileAccess.Write))
        {
            // The offset must match the bytes already stored: after a first chunk of 8388608 bytes
            // the next request must send offset 8388608, so a repeated or skipped chunk is
            // refused.
            if (stream.Length != offset)
            {
                return new { Success = false, Error = "Das Hochladen wurde unterbrochen." };
            }

            stream.Seek(offset, SeekOrigin.Begin);
            await Request.Body.CopyToAsync(stream, cancel).ConfigureAwait(false);
            // Each request is capped at 16777216 bytes, but the total is checked only after
            // copying; the stream is closed first so the file can be deleted.
            if (stream.Length > Services.AudioRules.MaxUploadBytes)
            {
                stream.Close();
                System.IO.File.Delete(path);
                return new { Success = false, Error = "Die Datei ist zu groß." };
            }
        }

        return new { Success = true, Token = name };
    }

    // Startet die Bearbeitung einer Tonspur oder das Beifügen einer hochgeladenen Datei.
    [HttpPost("{id}/Work")]
    public ActionResult<object> Work([FromRoute] string id, [FromBody] AudioWorkInput input)
    {
        var video = _tools.Item(id, out var error);
        if (video == null)
        {
            return new { Success = false, Error = error };
        }

        var preset = input.Preset ?? string.Empty;
        if (preset.Length > 0 && !Services.AudioRules.Presets.Contains(preset))
        {
            return new { Success = false, Error = "Unbekannte Verbesserung." };
        }

        if (Math.Abs(input.ShiftMs) > Services.AudioRules.MaxShiftMs)
        {
            return new { Success = false, Error = "Höchstens 30 Sekunden verschieben." };
        }

        string? uploadPath = null;
        // With an upload, Index is optional and a zero shift with no preset is allowed, because
        // attaching the file is itself the work.
        if (!string.IsNullOrEmpty(input.Upload))
        {
            if (!Guid.TryParseExact(input.Upload, "N", out _) ||
                !System.IO.File.Exists(Path.Combine(_tools.UploadFolder(), input.Upload + ".upload")))
            {
                return new { Success = false, Error = "Die hochgeladene Datei fehlt." };
            }

            uploadPath = Path.Combine(_tools.UploadFolder(), input.Upload + ".upload");
        }
        else if (!input.Index.HasValue)
        {
            // Without an upload there must be a track to work on and at least one change, which
            // the next branch checks.
            return new { Success = false, Error = "Wähle eine Tonspur oder lade eine Datei hoch." };
        }
        else if (input.ShiftMs == 0 && preset.Length == 0)
        {
            return new { Success = false, Error = "Stell eine Verschiebung oder eine Verbesserung ein." };
        }

        // Ohne eigenen Namen: es ist leicht zu sehen, was beigefügt wurde.
        var title = Services.AudioRules.Title(input.Title);
        // A default title is built only for edits of an existing track: for example a shift of 250
        // gives "+250 ms", while -40 gives "-40 ms" because the sign comes from the number. Empty
        // parts are dropped so that no stray space remains.
        if (title.Length == 0 && uploadPath == null)
        {
            title = Services.AudioRules.Title(string.Join(" ", new[]
            {
                Services.AudioRules.PresetTitle(preset),
                input.ShiftMs == 0 ? string.Empty : (input.ShiftMs > 0 ? "+" : string.Empty) + input.ShiftMs + " ms"
            }.Where(t => t.Length > 0)));
        }

        // Start returns null on success and an error message otherwise; the language and title are
        // normalised by AudioRules before they are passed on.
        var message = _tools.Start(video, uploadPath, input.Index, Services.AudioRules.Language(input.Language), title, input.ShiftMs, preset);
        if (message != null)
        {
            return new { Success = false, Error = message };
        }

        return new { Success = true };
    }

    // Nimmt eine Tonspur aus einem Eintrag.
    [HttpPost("{id}/Remove/{index}")]
    public ActionResult<object> Remove([FromRoute] string id, [FromRoute] int index)
    {
        var video = _tools.Item(id, out var error);
        if (video == null)
        {
            return new { Success = false, Error = error };
        }

        // Like Start, Remove signals success with null and failure with a message.
        var message = _tools.Remove(video, index);
        if (message != null)
        {
            return new { Success = false, Error = message };
        }

        return new { Success = true };
    }

    // Setzt Sprache und Namen einer vorhandenen Tonspur.
    [HttpPost("{id}/Rename/{index}")]
    public ActionResult<object> Rename([FromRoute] string id, [FromRoute] int index, [FromBody] AudioWorkInput input)
    {
        var video = _tools.Item(id, out var error);
        if (video == null)
        {
            return new { Success = false, Error = error };
        }

        // Language and title pass through the same AudioRules normalisation that Work uses.
        var message = _tools.Rename(video, index, Services.AudioRules.Language(input.Language), Services.AudioRules.Title(input.Title));
        if (message != null)
        {
            return new { Success = false, Error = message };
        }

        return new { Success = true };
    }
}
