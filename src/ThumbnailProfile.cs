/*
 * Describes one resize target with its size and JPEG quality.
 */
namespace GALREVAN.Framework.Images;

public class ThumbnailProfile
{
    public string Name { get; set; } = null!;
    public int Width { get; set; }
    public int Height { get; set; }
    public int ImageQuality { get; set; }
}
