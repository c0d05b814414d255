/*
 * Example console program that builds the library's services against the given database and
 * recreates all tables, wiping any existing data. It then creates a node type, a three-node tree,
 * a language and a published version, printing each result, and finally lists the cache figures.
 * The steps depend on one another in order: the node type is saved before its Id and field Id are
 * used, and the version is saved before it is read back. It returns 1 when the connection string
 * is missing and 0 otherwise.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Example;
using RallaTro.IO.Data.Repositories;
using RallaTro.IO.Data.Services;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- \"CONNECTION_STRING\" [MEDIA_CACHE_FOLDER]");
    return 1;
}

// The second argument is optional; otherwise a folder under the temp path is used, and
// MediaCacheFolder creates it when missing.
var mediaCache = new MediaCacheFolder(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "rallatro-media-cache"));
// Only warnings and errors reach the console. The using declaration disposes the provider when the
// program ends.
using var services = DataHost.Build(args[0], mediaCache, logging => logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning));
DataHost.RecreateTables(services);
Console.WriteLine($"Created {DataHost.RepositoriesInForeignKeyOrder.Length} tables");

// A node type with one group and one field.
var nodeTypes = services.GetRequiredService<NodeTypeRepository>();
var page = nodeTypes.Create("contentType", "Page", Guid.Empty);
page.Groups.Add(new NodeTypeGroupDataModel
{
    Name = "Content", Type = "DefaultGroup",
    Fields = [new NodeTypeFieldDataModel { Name = "Title", Type = "Text" }],
});
nodeTypes.Save(page);
foreach (var group in services.GetRequiredService<NodeTypeGroupFieldService>().ResolveGroups(page))
{
    Console.WriteLine($"Node type {page.Name}: group {group.Name} with fields {string.Join(", ", group.Fields.Select(f => f.Name))}");
}

// A small content tree and its paths.
var nodes = services.GetRequiredService<NodeRepository>();
var paths = services.GetRequiredService<NodePathService>();
// Each node takes the previous one's Id as its parent, giving the chain Home, News, Item whose
// paths are printed next.
var home = nodes.Create("Home", page.Id, Guid.Empty, 0);
var news = nodes.Create("News", page.Id, home.Id, 0);
var item = nodes.Create("Item", page.Id, news.Id, 0);
foreach (var node in new[] { home, news, item })
{
    Console.WriteLine($"Path: {paths.GetPath(node)}");
}

// A language and a published version of the item with its field values.
services.GetRequiredService<LanguageRepository>().Create(new LanguageDataModel { Name = "English", Culture = "en" });
var versions = services.GetRequiredService<NodeVersionRepository>();
// The culture "en" matches the language created just above.
var version = versions.Create(item, "en");
var titleField = page.Groups[0].Fields.First();
version.IsPublished = true;
version.Fields = [new NodeFieldDataModel { FieldId = titleField.Id, Value = "Hello from the example", SortOrder = 0 }];
versions.Save(version);
// The null-forgiving operator only silences the compiler: if no published "en" version is found,
// reading latest.Id throws.
var latest = versions.GetLatestVersion(item.Id, culture: "en", isPublished: true)!;
foreach (var field in services.GetRequiredService<NodeVersionFieldRepository>().GetByVersionId(latest.Id))
{
    Console.WriteLine($"Version {latest.VersionNumber} of {latest.Name}: {titleField.Name} = {field.Value}");
}

// The cache overview.
foreach (var (category, caches) in services.GetRequiredService<CacheService>().GetGroupedAllCaches())
{
    Console.WriteLine($"{category} caches:");
    foreach (var cache in caches)
    {
        // The name is left-aligned in 28 characters, the count is right-aligned in 5 and the size
        // in 9.
        Console.WriteLine($"  {cache.Name,-28} {cache.Count,5} entries {cache.Size,9} bytes");
    }
}
return 0;
