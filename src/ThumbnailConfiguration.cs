/*
 * Holds the output folder and profile list bound from configuration.
 */
namespace GALREVAN.Framework.Images;

public class ThumbnailConfiguration
{
    public string OutputFolder { get; set; } = null!;
    public List<ThumbnailProfile> Profiles { get; set; } = null!;
}
