// Stand-in for the nopCommerce store's catalogue administration: a seed catalogue for an empty database and a
// small JSON endpoint that creates, updates and deletes products through the repository, so that catalogue
// changes fire the entity events a store's admin would.
using System.Text.Json;
using System.Text.Json.Nodes;
using Nop.Core.Domain.Catalog;
using Nop.Data;

public static class CatalogEndpoints
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Loads the seed file's categories, manufacturers and products when the store has no product yet.</summary>
    public static async Task SeedCatalogAsync(this IServiceProvider services, string seedFile)
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        var products = provider.GetRequiredService<IRepository<Product>>();
        if (products.Table.Any() || !File.Exists(seedFile))
            return;

        var seed = JsonNode.Parse(await File.ReadAllTextAsync(seedFile))!;
        var categories = new Dictionary<string, Category>();
        foreach (var node in seed["categories"]!.AsArray())
        {
            var category = node.Deserialize<Category>(Json);
            category.ParentCategoryId = categories.GetValueOrDefault((string)node["parent"] ?? string.Empty)?.Id ?? 0;
            await provider.GetRequiredService<IRepository<Category>>().InsertAsync(category);
            categories[category.Name] = category;
        }

        var manufacturers = new Dictionary<string, Manufacturer>();
        foreach (var node in seed["manufacturers"]!.AsArray())
        {
            var manufacturer = node.Deserialize<Manufacturer>(Json);
            await provider.GetRequiredService<IRepository<Manufacturer>>().InsertAsync(manufacturer);
            manufacturers[manufacturer.Name] = manufacturer;
        }

        foreach (var node in seed["products"]!.AsArray())
        {
            var product = node.Deserialize<Product>(Json);
            product.CreatedOnUtc = product.UpdatedOnUtc = DateTime.UtcNow;
            await products.InsertAsync(product);
            foreach (var name in node["categories"]?.AsArray() ?? [])
                await provider.GetRequiredService<IRepository<ProductCategory>>().InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = categories[(string)name].Id });
            if ((string)node["manufacturer"] is { } manufacturerName)
                await provider.GetRequiredService<IRepository<ProductManufacturer>>().InsertAsync(new ProductManufacturer { ProductId = product.Id, ManufacturerId = manufacturers[manufacturerName].Id });
        }
    }

    /// <summary>
    /// POST /api/products creates a product from the JSON body; PUT /api/products/{id} changes the fields the body
    /// names; DELETE /api/products/{id} deletes it. Each answers with the product as stored.
    /// </summary>
    public static void MapCatalogEndpoints(this WebApplication app)
    {
        app.MapPost("/api/products", async (JsonObject body, IRepository<Product> products) =>
        {
            var product = body.Deserialize<Product>(Json);
            product.Id = 0;
            product.CreatedOnUtc = product.UpdatedOnUtc = DateTime.UtcNow;
            await products.InsertAsync(product);
            return Results.Ok(product);
        });

        app.MapPut("/api/products/{id:int}", async (int id, JsonObject body, IRepository<Product> products) =>
        {
            if (await products.GetByIdAsync(id) is not { } stored)
                return Results.NotFound();

            var merged = JsonSerializer.SerializeToNode(stored, Json)!.AsObject();
            foreach (var (name, value) in body)
                merged[name] = value?.DeepClone();
            var product = merged.Deserialize<Product>(Json);
            product.Id = id;
            product.UpdatedOnUtc = DateTime.UtcNow;
            await products.UpdateAsync(product);
            return Results.Ok(product);
        });

        app.MapDelete("/api/products/{id:int}", async (int id, IRepository<Product> products) =>
        {
            if (await products.GetByIdAsync(id) is not { } product)
                return Results.NotFound();

            await products.DeleteAsync(product);
            return Results.Ok(product);
        });
    }
}
