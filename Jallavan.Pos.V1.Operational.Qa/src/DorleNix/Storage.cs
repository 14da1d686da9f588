using System.Text.Json;

namespace DorleNix;

/// <summary>
/// The POS's local JSON state: one file per list (categories, products, held and deleted carts,
/// sales, pending sync and sync state) in one folder, and the product-image folder beside them.
/// </summary>
public sealed class Storage
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _directory;

    public Storage()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "5TMarketPOS"))
    {
    }

    public Storage(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(_directory);
    }

    public string CategoriesPath => Path.Combine(_directory, "categories.json");
    public string ProductsPath => Path.Combine(_directory, "products.json");
    public string HeldPath => Path.Combine(_directory, "held-carts.json");
    public string DeletedCartsPath => Path.Combine(_directory, "deleted-carts.json");
    public string SalesPath => Path.Combine(_directory, "sales.json");
    public string PendingSyncPath => Path.Combine(_directory, "pending-sync.json");
    public string SyncStatePath => Path.Combine(_directory, "sync-state.json");
    public string ImagesDirectory => Directory.CreateDirectory(Path.Combine(_directory, "product-images")).FullName;

    /// <summary>Reads the list stored at path; a file that does not exist yet is an empty list.</summary>
    public List<T> Load<T>(string path)
    {
        if (!File.Exists(path)) return new List<T>();
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<List<T>>(stream, Json) ?? new List<T>();
    }

    /// <summary>Writes the whole list to path, through a temporary file so a crash never leaves half a file.</summary>
    public void Save<T>(string path, IEnumerable<T> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(items.ToList(), Json));
        File.Move(temporary, path, true);
    }
}
