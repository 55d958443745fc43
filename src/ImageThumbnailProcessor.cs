/*
 * Produces resized JPEG copies of an image, one per thumbnail profile, and writes them into an
 * output folder. The short public overloads fill in the output folder and profile list from the
 * shared configuration, then pass the work on. URL input is downloaded once and path input is
 * loaded once, and that single decoded image is reused for every profile. The protected per-image
 * method clones it, resizes the clone, builds a file name from the source name and the profile,
 * and saves it. The lists returned hold bare file names rather than full paths, in the order of
 * the profiles.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace GALREVAN.Framework.Images;

public class ImageThumbnailProcessor : IImageThumbnailProcessor
{
    /// <summary>
    /// Supplies the default output folder and the default profile list to the overloads that leave
    /// them out.
    /// </summary>
    private readonly ThumbnailConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;

    public ImageThumbnailProcessor(ThumbnailConfiguration thumbnailConfiguration,
        IHttpClientFactory httpClientFactory)
    {
        _configuration = thumbnailConfiguration;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// This is the simple method of generating the thumbnails because it relies on the configuration.
    /// </summary>
    public virtual Task<List<string>> GenerateThumbnailsAsync(string imageUrl)
    {
        return GenerateThumbnailsAsync(imageUrl, _configuration.OutputFolder);
    }

    /// <summary>
    /// Generate the thumbnails from the image URL.
    /// </summary>
    public virtual Task<List<string>> GenerateThumbnailsAsync(string imageUrl, string outputPath)
    {
        return GenerateThumbnailsAsync(imageUrl, _configuration.Profiles, outputPath);
    }

    /// <summary>
    /// Generate the thumbnail from the image URL.
    /// </summary>
    public virtual Task<string> GenerateThumbnailAsync(string imageUrl, ThumbnailProfile profile)
    {
        return GenerateThumbnailAsync(imageUrl, profile, _configuration.OutputFolder);
    }

    public virtual async Task<string> GenerateThumbnailAsync(string imageUrl, ThumbnailProfile profile,
        string? outputPath)
    {
        // The list has only one profile, so the first element is the file name written for that
        // profile.
        return (await GenerateThumbnailsAsync(imageUrl, new List<ThumbnailProfile> { profile }, outputPath))
            .FirstOrDefault()!;
    }

    public virtual async Task<List<string>> GenerateThumbnailsAsync(string imageUrl,
        IEnumerable<ThumbnailProfile> profiles, string outputPath)
    {
        using var client = _httpClientFactory.CreateClient();
        // The bytes are fetched once and shared by every profile, and a failed request throws
        // before any file is written.
        var imageBytes = await client.GetByteArrayAsync(imageUrl);
        // ImageSharp detects the format from the bytes, and the image is disposed only after all
        // profiles have used it.
        using var image = Image.Load(imageBytes);

        var result = new List<string>();
        // Profiles run one after another, so an exception partway through leaves the earlier
        // thumbnails already written to disk.
        foreach (var profile in profiles)
        {
            result.Add(await GenerateThumbnailAsync(image, imageUrl, profile, outputPath));
        }

        return result;
    }

    public virtual Task<List<string>> GenerateThumbnailsFromPathAsync(string imagePath)
    {
        return GenerateThumbnailsFromPathAsync(imagePath, _configuration.OutputFolder);
    }

    public virtual async Task<List<string>> GenerateThumbnailsFromPathAsync(string imagePath, string outputPath)
    {
        using var image = await Image.LoadAsync(imagePath);


        var result = new List<string>();
        // Unlike the URL batch method, this overload always uses the configured profiles.
        foreach (var profile in _configuration.Profiles)
        {
            result.Add(await GenerateThumbnailAsync(image, imagePath, profile, outputPath));
        }

        return result;
    }

    public virtual Task<string> GenerateThumbnailFromPathAsync(string imagePath, ThumbnailProfile profile)
    {
        return GenerateThumbnailFromPathAsync(imagePath, profile, _configuration.OutputFolder);
    }

    public virtual async Task<string> GenerateThumbnailFromPathAsync(string imagePath, ThumbnailProfile profile,
        string outputPath)
    {
        using var image = await Image.LoadAsync(imagePath);

        return await GenerateThumbnailAsync(image, imagePath, profile, outputPath);
    }


    protected virtual async Task<string> GenerateThumbnailAsync(Image image, string imageUrlOrPath,
        ThumbnailProfile profile, string? outputPath)
    {
        // Clone leaves the shared source image unchanged, so the next profile starts from the
        // original pixels.
        using var thumbnail = image.Clone(ctx => ctx.Resize(profile.Width, profile.Height));
        var fileName = BuildThumbnailFileName(imageUrlOrPath, profile);

        // A null outputPath makes Path.Combine throw, so callers passing null must expect an
        // ArgumentNullException here.
        var filePath = Path.Combine(outputPath, fileName);

        // The profile's ImageQuality is passed straight to the JPEG encoder as its quality
        // setting.
        await thumbnail.SaveAsync(filePath, new JpegEncoder { Quality = profile.ImageQuality });
        return fileName;
    }

    public virtual string BuildThumbnailFileName(string imageUrlOrPath, ThumbnailProfile profile)
    {
        // The extension comes from the source, without a URL's query string.
        return BuildThumbnailFileName(imageUrlOrPath, profile, Path.GetExtension(GetSourcePath(imageUrlOrPath)));
    }

    public virtual string BuildThumbnailFileName(string imageUrlOrPath, ThumbnailProfile profile, string extension)
    {
        return
            $"{Path.GetFileNameWithoutExtension(GetSourcePath(imageUrlOrPath))}_{profile.ImageQuality}_{profile.Width}x{profile.Height}{extension}";
    }

    /// <summary>
    /// A URL without its query string and fragment; a file path as it is.
    /// </summary>
    protected virtual string GetSourcePath(string imageUrlOrPath)
    {
        // Only absolute non-file URIs are cut at the first '?' or '#'. Local paths fail to parse
        // as absolute URIs or parse as file URIs, so they pass through unchanged.
        return Uri.TryCreate(imageUrlOrPath, UriKind.Absolute, out var uri) && !uri.IsFile
            ? imageUrlOrPath.Split('?', '#')[0]
            : imageUrlOrPath;
    }
}
