/*
 * Tests the thumbnail processor end to end, with profiles small (32x24, quality 75) and tall
 * (40x60, quality 80). Each test checks either the configuration that registration binds or the
 * names the processor returns and the files it writes. Returned names are built from the source
 * stem, quality and size and keep the .png extension, while the helpers confirm that each file is
 * a JPEG of exactly the profile's size. Dispose closes the server and deletes the temp folder, so
 * each test starts with an empty output folder.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace GALREVAN.Framework.Images.Tests;

/// <summary>
/// Each test gets the processor as a host does, from a container built with two configured profiles,
/// a temp output folder, a 100x80 PNG made here and a loopback HTTP server that serves it as /cat.png.
/// </summary>
public class ImageThumbnailProcessorTests : IDisposable
{
    /// <summary>
    /// Passed explicitly to the single-thumbnail methods; its 60x30 size at quality 60 gives the
    /// expected name cat_60_60x30.png.
    /// </summary>
    private static readonly ThumbnailProfile WideProfile = new()
        { Name = "wide", Width = 60, Height = 30, ImageQuality = 60 };

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temp folder and never
    /// sees another test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _outputFolder;
    private readonly string _imagePath;
    private readonly string _imageUrl;
    private readonly HttpListener _listener = new();
    private readonly ServiceProvider _services;
    private readonly IImageThumbnailProcessor _processor;

    public ImageThumbnailProcessorTests()
    {
        // A subfolder keeps the source image apart from the thumbnails, so the empty-folder check
        // sees only processor output.
        _outputFolder = Directory.CreateDirectory(Path.Combine(_folder, "out")).FullName;
        _imagePath = Path.Combine(_folder, "cat.png");
        using (var image = new Image<Rgba32>(100, 80, Color.Orange))
        {
            image.SaveAsPng(_imagePath);
        }

        // Indexes 0 and 1 fix the profile order, which is the order the tests expect in the
        // configuration and in the returned names.
        _services = BuildServices(new Dictionary<string, string?>
        {
            ["ThumbnailConfiguration:OutputFolder"] = _outputFolder,
            ["ThumbnailConfiguration:Profiles:0:Name"] = "small",
            ["ThumbnailConfiguration:Profiles:0:Width"] = "32",
            ["ThumbnailConfiguration:Profiles:0:Height"] = "24",
            ["ThumbnailConfiguration:Profiles:0:ImageQuality"] = "75",
            ["ThumbnailConfiguration:Profiles:1:Name"] = "tall",
            ["ThumbnailConfiguration:Profiles:1:Width"] = "40",
            ["ThumbnailConfiguration:Profiles:1:Height"] = "60",
            ["ThumbnailConfiguration:Profiles:1:ImageQuality"] = "80"
        });
        _processor = _services.GetRequiredService<IImageThumbnailProcessor>();

        // HttpListener prefixes need an explicit port, so a free one is found before the listener
        // starts.
        var port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The serving loop runs without being awaited, so the constructor can return while the
        // loop waits for requests.
        _ = ServeAsync(File.ReadAllBytes(_imagePath));
        _imageUrl = $"http://127.0.0.1:{port}/cat.png";
    }

    [Fact]
    public void RegistersTheProcessorWithTheConfiguredSection()
    {
        Assert.IsType<ImageThumbnailProcessor>(_services.GetRequiredService<IImageThumbnailProcessor>());
        var configuration = _services.GetRequiredService<ThumbnailConfiguration>();
        Assert.Equal(_outputFolder, configuration.OutputFolder);
        Assert.Equal(new[] { "small", "tall" }, configuration.Profiles.Select(profile => profile.Name));
    }

    [Fact]
    public void FallsBackToOnePortraitProfileWithoutTheSection()
    {
        // With an empty configuration, registration still supplies a ThumbnailConfiguration,
        // filled with the defaults checked below.
        var configuration = BuildServices(new Dictionary<string, string?>())
            .GetRequiredService<ThumbnailConfiguration>();

        Assert.Equal("path/to/output/folder", configuration.OutputFolder);
        var profile = Assert.Single(configuration.Profiles);
        Assert.Equal(("portrait", 800, 1200, 80), (profile.Name, profile.Width, profile.Height, profile.ImageQuality));
    }

    [Fact]
    public async Task GeneratesTheConfiguredThumbnailsFromAnImageUrl()
    {
        AssertConfiguredThumbnails(await _processor.GenerateThumbnailsAsync(_imageUrl));
    }

    [Fact]
    public async Task AnImageUrlThatIsNotFoundThrowsAndWritesNoFile()
    {
        // The server's 404 surfaces as HttpRequestException, and the empty output folder shows
        // that nothing was written before the failure.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            _processor.GenerateThumbnailsAsync(_imageUrl.Replace("cat.png", "missing.png")));
        Assert.Empty(Directory.EnumerateFiles(_outputFolder));
    }

    [Fact]
    public async Task AnEmptyProfileListGivesAnEmptyList()
    {
        // This overload takes its own profile list and folder instead of the configured ones; with
        // no profiles it returns an empty list rather than throwing.
        Assert.Empty(await _processor.GenerateThumbnailsAsync(_imageUrl, new List<ThumbnailProfile>(), _outputFolder));
    }

    [Fact]
    public async Task GeneratesOneThumbnailFromAnImageUrl()
    {
        AssertWideThumbnail(await _processor.GenerateThumbnailAsync(_imageUrl, WideProfile));
        // A query string on the URL does not change the name, which is still built from cat.png.
        AssertWideThumbnail(await _processor.GenerateThumbnailAsync(_imageUrl + "?v=1.2", WideProfile));
    }

    [Fact]
    public async Task GeneratesTheConfiguredThumbnailsFromAnImageFile()
    {
        AssertConfiguredThumbnails(await _processor.GenerateThumbnailsFromPathAsync(_imagePath));
    }

    [Fact]
    public async Task GeneratesOneThumbnailFromAnImageFile()
    {
        AssertWideThumbnail(await _processor.GenerateThumbnailFromPathAsync(_imagePath, WideProfile));
    }

    [Fact]
    public void BuildsTheFileNameFromSourceNameQualityAndSize()
    {
        var profile = new ThumbnailProfile { Name = "portrait", Width = 800, Height = 1200, ImageQuality = 80 };

        // Worked example: stem cat from a/cat.png, quality 80 and size 800x1200 give
        // cat_80_800x1200. The folder is dropped, and without the third argument the extension
        // here is the source's .png.
        Assert.Equal("cat_80_800x1200.png", _processor.BuildThumbnailFileName("a/cat.png", profile));
        Assert.Equal("cat_80_800x1200.jpg", _processor.BuildThumbnailFileName("a/cat.png", profile, ".jpg"));
    }

    public void Dispose()
    {
        _listener.Close();
        _services.Dispose();
        // The recursive delete also removes the output subfolder and every thumbnail written into
        // it.
        Directory.Delete(_folder, true);
    }

    private static ServiceProvider BuildServices(Dictionary<string, string?> settings)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        return new ServiceCollection().RegisterImageThumbnailProcessorComponents(configuration).BuildServiceProvider();
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, and stopping the listener releases it
        // for HttpListener to bind.
        var tcpListener = new TcpListener(IPAddress.Loopback, 0);
        tcpListener.Start();
        var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
        tcpListener.Stop();
        return port;
    }

    /// <summary>
    /// Answers /cat.png with the PNG's bytes and any other path with 404, until the listener closes.
    /// </summary>
    private async Task ServeAsync(byte[] png)
    {
        while (true)
        {
            var context = await _listener.GetContextAsync();
            if (context.Request.Url!.AbsolutePath == "/cat.png")
            {
                await context.Response.OutputStream.WriteAsync(png);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Closing the response sends it, with the default status 200 unless it was set to 404
            // above.
            context.Response.Close();
        }
    }

    private void AssertConfiguredThumbnails(List<string> fileNames)
    {
        // Order follows the configured profiles: small (quality 75, 32x24) then tall (quality 80,
        // 40x60).
        Assert.Equal(new[] { "cat_75_32x24.png", "cat_80_40x60.png" }, fileNames);
        AssertJpeg(fileNames[0], 32, 24);
        AssertJpeg(fileNames[1], 40, 60);
    }

    private void AssertWideThumbnail(string fileName)
    {
        Assert.Equal("cat_60_60x30.png", fileName);
        AssertJpeg(fileName, 60, 30);
    }

    private void AssertJpeg(string fileName, int width, int height)
    {
        // Identify reads the detected format and size without decoding the pixels, so this checks
        // the encoded content rather than the .png name.
        var info = Image.Identify(Path.Combine(_outputFolder, fileName), out var format);
        Assert.Equal(JpegFormat.Instance, format);
        Assert.Equal((width, height), (info.Width, info.Height));
    }
}
