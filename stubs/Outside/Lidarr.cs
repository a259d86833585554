// Stands in for Lidarr (music), on 127.0.0.1 under /api/v1; the shared protocol and state are in Servarr.cs.
// Key lidarr-key. Catalogue entries: artists {foreignArtistId, artistName} and albums
// {foreignAlbumId, title, releaseDate, trackCount, artist: {foreignArtistId, artistName}}.
using System.Text.Json.Nodes;

public sealed class Lidarr : Servarr, IStandIn
{
    public override string Name => "lidarr";
    protected override string App => "Lidarr";
    protected override string Api => "/api/v1";
    protected override string Resource => "album";
    protected override string IdField => "albumId";
    protected override string FileResource => "trackFile";

    protected override bool Extra(string resource) => resource == "artist";

    protected override IResult? Extra(HttpRequest r, string method, string path, JsonNode? body) => (method, path) switch
    {
        ("GET", "metadataprofile") => Json(new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "Standard" })),
        ("GET", "trackfile") => Json(new JsonArray(Title(int.TryParse(r.Query["albumId"], out var id) ? id : 0)?["trackFile"] is JsonObject f ? [Copy(f)] : [])),
        _ => null,
    };

    protected override IEnumerable<JsonObject> Find(string resource, string term)
        => base.Find(resource, term).Where(c => (Str(c, "foreignAlbumId").Length > 0) == (resource == "album"));

    private JsonObject? ArtistOf(string mbid) => Titles.FirstOrDefault(t => Str(t, "resource") == "artist" && Str(t, "foreignArtistId") == mbid);

    /// <summary>An album brings its artist; an artist monitored with "all" brings the albums the catalogue knows.</summary>
    protected override void Add(string resource, JsonObject title)
    {
        if (resource == "album" && title["artist"] is JsonObject artist)
        {
            var held = ArtistOf(Str(artist, "foreignArtistId"));
            if (held is null) { base.Add("artist", held = Copy(artist)); }
            title["artistId"] = Int(held, "id");
        }
        base.Add(resource, title);
        if (resource == "artist" && Str(title["addOptions"], "monitor") == "all")
            foreach (var album in Catalog.Where(c => Str(c["artist"], "foreignArtistId") == Str(title, "foreignArtistId")).ToList())
            {
                var copy = Copy(album);
                copy["monitored"] = true;
                copy["artistId"] = Int(title, "id");
                base.Add("album", copy);
                if (title["addOptions"]?["searchForMissingAlbums"]?.GetValue<bool>() == true) Search(copy);
            }
    }

    protected override void Refresh(JsonObject title)
    {
        var albums = Str(title, "resource") == "artist" ? Titles.Where(t => Int(t, "artistId") == Int(title, "id")).ToList() : [title];
        // An album without a positive trackCount counts as 10 tracks here, whereas real Lidarr
        // takes track counts from its metadata.
        var tracks = albums.Sum(a => Int(a, "trackCount") is > 0 and var n ? n : 10);
        title["statistics"] = new JsonObject { ["trackCount"] = tracks, ["trackFileCount"] = albums.Where(a => a["trackFile"] is not null).Sum(a => Int(a, "trackCount") is > 0 and var n ? n : 10) };
    }

    protected override bool Complete(JsonObject title) => title["trackFile"] is not null;

    protected override void Run(JsonObject command)
    {
        // An artist search searches each of the artist's albums.
        if (Str(command, "name") == "ArtistSearch")
            command["albumIds"] = new JsonArray(Titles.Where(t => Int(t, "artistId") == Int(command, "artistId")).Select(t => (JsonNode)Int(t, "id")).ToArray());
        base.Run(command);
    }

    protected override void Import(JsonObject title, JsonObject row)
    {
        // One trackFile stands for a whole album, so an album is complete once imported; real
        // Lidarr keeps a file per track.
        title["trackFile"] = new JsonObject { ["id"] = Next() };
        if (Title(Int(title, "artistId")) is { } artist) Refresh(artist);
    }

    protected override bool DropFile(JsonObject title, int fileId)
    {
        if (Int(title["trackFile"], "id") != fileId) return false;
        title.Remove("trackFile");
        return true;
    }

    protected override JsonObject QueueRow(JsonObject row)
    {
        var copy = base.QueueRow(row);
        copy["artistId"] = Title(Int(row, "albumId")) is { } album ? Int(album, "artistId") : 0;
        return copy;
    }
}
