/*
 * Command-line host that builds the thumbnail processor from appsettings.json beside the
 * executable, makes thumbnails for each argument in turn and prints each written file's path. It
 * exits with 1 when no argument is given and with 0 otherwise.
 */
using GALREVAN.Framework.Images;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project example -- <image path or URL>...");
    return 1;
}

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .Build();
var services = new ServiceCollection().RegisterImageThumbnailProcessorComponents(configuration).BuildServiceProvider();
var processor = services.GetRequiredService<IImageThumbnailProcessor>();
// The library writes into an existing folder, so the host creates it (relative to the current folder).
var outputFolder = services.GetRequiredService<ThumbnailConfiguration>().OutputFolder;
Directory.CreateDirectory(outputFolder);

foreach (var image in args)
{
    var fileNames = image.StartsWith("http://") || image.StartsWith("https://")
        ? await processor.GenerateThumbnailsAsync(image)
        : await processor.GenerateThumbnailsFromPathAsync(image);
    foreach (var fileName in fileNames)
    {
        // The processor returns bare file names, so the output folder is prepended for printing.
        Console.WriteLine(Path.Combine(outputFolder, fileName));
    }
}

return 0;
