/*
 * Mirrors the JSON shape of a SpiGet resource for Newtonsoft.Json, with nested types for its file,
 * rating, icon, id references and version. Every string, array and nested object except Rating
 * starts non-null, so a field missing from the JSON leaves an empty value.
 */
namespace StorePlugin;

using Newtonsoft.Json;

public class SpigetResource
{
    [JsonProperty("id")] 
    public int Id { get; set; }
    
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
    
    [JsonProperty("tag")]
    public string Tag { get; set; } = string.Empty;
    
    [JsonProperty("contributors")]
    public string Contributors { get; set; } = string.Empty;
    
    [JsonProperty("likes")]
    public int Likes { get; set; }
    
    /// <summary>
    /// File.Size is read as decimal and rounded up by SpigetEntry.SizeKB, which converts a size in
    /// megabytes by its SizeUnit.
    /// </summary>
    [JsonProperty("file")]
    public File File { get; set; } = new();
    
    /// <summary>
    /// Tested versions, links, rating, dates, prices, contributors and the review, version and
    /// update lists are deserialized but not read by SpigetEntry, which uses id, name, tag,
    /// description, likes, downloads, file size, icon, author, category and version.
    /// </summary>
    [JsonProperty("testedVersions")]
    public string[] TestedVersions { get; set; } = [];
    
    [JsonProperty("links")]
    public Dictionary<string, string> Links { get; set; } = new();
    
    [JsonProperty("rating")]
    public Rating Rating { get; set; }
    
    /// <summary>
    /// Both dates are plain integers copied as given; nothing here converts them.
    /// </summary>
    [JsonProperty("releaseDate")]
    public int ReleaseDate { get; set; }
    
    [JsonProperty("updateDate")]
    public int UpdateDate { get; set; }
    
    [JsonProperty("icon")]
    public Icon Icon { get; set; } = new();
    
    [JsonProperty("downloads")]
    public int Downloads { get; set; }
    
    [JsonProperty("external")]
    public bool External { get; set; }
    
    [JsonProperty("premium")]
    public bool Premium { get; set; }
    
    [JsonProperty("price")]
    public decimal Price { get; set; }
    
    [JsonProperty("currency")]
    public string Currency { get; set; } = string.Empty;
    
    [JsonProperty("author")]
    public IdEntry Author { get; set; } = new();
    
    [JsonProperty("category")]
    public IdEntry Category { get; set; } = new();
    
    [JsonProperty("version")]
    public Version Version { get; set; } = new();
    
    [JsonProperty("reviews")]
    public IdEntry[] Reviews { get; set; } = [];
    
    [JsonProperty("versions")]
    public IdEntry[] Versions { get; set; } = [];
    
    [JsonProperty("updates")]
    public IdEntry[] Updates { get; set; } = [];
    
    [JsonProperty("description")]
    public string Description { get; set; } = string.Empty;
    
    [JsonProperty("documentation")]
    public string Documentation { get; set; } = string.Empty;
    
    [JsonProperty("sourceCodeLink")]
    public string SourceCodeLink { get; set; } = string.Empty;
    
    [JsonProperty("donationLink")]
    public string DonationLink { get; set; } = string.Empty;
}

/// <summary>
/// Inside the StorePlugin namespace the name File resolves to this type ahead of any imported File
/// type.
/// </summary>
public class File
{
    [JsonProperty("size")]
    public decimal Size { get; set; }
    
    [JsonProperty("type")]
    public string Type { get; set; } = string.Empty;
    
    [JsonProperty("sizeUnit")]
    public string SizeUnit { get; set; } = string.Empty;
    
    [JsonProperty("url")]
    public string Url { get; set; } = string.Empty;
    
    [JsonProperty("externalUrl")]
    public string ExternalUrl { get; set; } = string.Empty;
}

public class Rating
{
    [JsonProperty("count")]
    public int Count { get; set; }
    
    [JsonProperty("average")]
    public decimal Average { get; set; }
}

/// <summary>
/// Either field may be empty; SpigetEntry prefers Data as base64 image bytes and falls back to
/// joining a relative Url to the API base.
/// </summary>
public class Icon
{
    [JsonProperty("url")]
    public string Url { get; set; } = string.Empty;
    
    [JsonProperty("data")]
    public string Data { get; set; } = string.Empty;
}

/// <summary>
/// Shared by author, category and the review, version and update lists, each of which exposes only
/// a numeric id.
/// </summary>
public class IdEntry
{
    [JsonProperty("id")]
    public int Id { get; set; }
}

/// <summary>
/// The numeric Id goes into the download query and UUID is shown as the version; within this
/// namespace Version resolves to this type ahead of any imported Version.
/// </summary>
public class Version
{
    [JsonProperty("id")]
    public int Id { get; set; }
    
    [JsonProperty("uuid")]
    public string UUID { get; set; } = string.Empty;
}
