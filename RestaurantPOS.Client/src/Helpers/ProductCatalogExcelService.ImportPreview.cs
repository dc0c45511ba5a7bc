/*
 * Holds the row records that an Excel catalog import reads rows into, and the preview object that
 * reports what an import would change. The parsed input travels inside the preview with its error
 * list, skip lists and counts of updates, creates and images.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed partial class ProductCatalogExcelService
{
    private sealed record EmbeddedImage(byte[] Bytes, string ContentType);
    internal sealed partial record RecipeRow
    {
        /// <summary>
        /// Takes its value from the record's Action parameter, so it can also be set with init.
        /// </summary>
        public string? Action { get; init; } = Action;
    }
    private sealed record ResolvedRecipeRow(
        RecipeRow Source,
        string Type,
        int ReferenceId,
        int? InventoryItemId,
        bool IsDelete);

    internal sealed record CategoryRow(int Row, string Name, string Parent, string? GlobalId);
    internal sealed record ProductRow(
        int Row,
        int? Id,
        string? GlobalId,
        string Name,
        decimal Price,
        string? Category,
        string? CategoryParent,
        string? Area,
        string? Extras,
        string? Groups,
        bool Active,
        string? ImageFilePath,
        byte[]? EmbeddedImageBytes,
        string? EmbeddedImageContentType)
    {
        /// <summary>
        /// Either embedded bytes or a non-blank file path counts as an image, so a path of only
        /// spaces with no bytes gives false.
        /// </summary>
        public bool HasImage => EmbeddedImageBytes is not null || !string.IsNullOrWhiteSpace(ImageFilePath);
    }

    public sealed class ProductCatalogImportPreview
    {
        internal ProductCatalogImportPreview(
            CatalogInput input,
            List<string> errors,
            int updates,
            int creates,
            List<string> skippedProducts,
            List<string> skippedRecipes,
            int images)
        {
            // The lists are kept by reference, not copied, so later changes made by the caller
            // show through.
            Input = input;
            Errors = errors;
            Updates = updates;
            Creates = creates;
            SkippedProducts = skippedProducts;
            SkippedRecipes = skippedRecipes;
            Images = images;
        }

        internal CatalogInput Input { get; }
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<string> SkippedProducts { get; }
        public IReadOnlyList<string> SkippedRecipes { get; }
        public int Updates { get; }
        public int Creates { get; }
        public int Images { get; }
        /// <summary>
        /// Skipped rows don't affect this; only errors make the preview invalid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }
}
