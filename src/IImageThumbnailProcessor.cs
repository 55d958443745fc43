namespace GALREVAN.Framework.Images;

/// <summary>
/// Every method returns file names only, not full paths; callers join them with the output folder
/// themselves.
/// </summary>
public interface IImageThumbnailProcessor
{
    /// <summary>
    /// This is the simple method of generating the thumbnails because it relies on the configuration.
    /// </summary>
    Task<List<string>> GenerateThumbnailsAsync(string imageUrl);

    /// <summary>
    /// Generate the thumbnails from the image URL.
    /// </summary>
    Task<List<string>> GenerateThumbnailsAsync(string imageUrl, string outputPath);

    /// <summary>
    /// Generate the thumbnail from the image URL.
    /// </summary>
    Task<string> GenerateThumbnailAsync(string imageUrl, ThumbnailProfile profile);

    /// <summary>
    /// The string-returning overloads take one profile and return its single file name.
    /// </summary>
    Task<string> GenerateThumbnailAsync(string imageUrl, ThumbnailProfile profile, string outputPath);

    Task<List<string>> GenerateThumbnailsAsync(string imageUrl,
        IEnumerable<ThumbnailProfile> profiles, string outputPath);

    /// <summary>
    /// Overloads without a folder use the configured output folder; path-based ones always use the
    /// configured profiles.
    /// </summary>
    Task<List<string>> GenerateThumbnailsFromPathAsync(string imagePath);

    Task<List<string>> GenerateThumbnailsFromPathAsync(string imagePath, string outputPath);

    Task<string> GenerateThumbnailFromPathAsync(string imagePath, ThumbnailProfile profile);

    Task<string> GenerateThumbnailFromPathAsync(string imagePath, ThumbnailProfile profile,
        string outputPath);

    /// <summary>
    /// Name format is source name, quality, width x height, then extension.
    /// </summary>
    string BuildThumbnailFileName(string imageUrlOrPath, ThumbnailProfile profile);

    string BuildThumbnailFileName(string imageUrlOrPath, ThumbnailProfile profile, string extension);
}
