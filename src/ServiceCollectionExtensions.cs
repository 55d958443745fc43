/*
 * Registers the thumbnail processor and its settings with dependency injection. The settings are
 * bound from the "ThumbnailConfiguration" section, or replaced by built-in defaults when binding
 * yields null. The settings object and the processor are both singletons, so every consumer shares
 * one configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Images;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection RegisterImageThumbnailProcessorComponents(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Registers the IHttpClientFactory that the processor's constructor requires.
        services.AddHttpClient();
        // Get returns null when the section is absent, and then the default is a single 800x1200
        // profile at quality 80.
        ThumbnailConfiguration thumbnailSettings = configuration.GetSection("ThumbnailConfiguration").Get<ThumbnailConfiguration>()
                                                   ?? new ThumbnailConfiguration()
                                                   {
                                                       OutputFolder = "path/to/output/folder",
                                                       Profiles = new List<ThumbnailProfile>
                                                       {
                                                           new()
                                                           {
                                                               Name = "portrait",
                                                               Width = 800,
                                                               Height = 1200,
                                                               ImageQuality = 80
                                                           }
                                                       }
                                                   };
        // Registered as the concrete type, so the processor's constructor receives this exact
        // instance.
        services.AddSingleton(thumbnailSettings);
        services.AddSingleton<IImageThumbnailProcessor, ImageThumbnailProcessor>();
        return services;
    }
}
