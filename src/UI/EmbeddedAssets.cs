using System.Drawing;
using System.IO;

namespace NetDetect.UI;

/// <summary>
/// Loads the art embedded in the assembly (Assets/). The files shipped now are blank
/// placeholders; a missing resource gives null.
/// </summary>
public static class EmbeddedAssets
{
    public static Icon? GetAppIcon()
    {
        using (var stream = Open("app.ico"))
            return stream == null ? null : new Icon(stream);
    }

    public static Image? GetLogoImage()
    {
        // Image.FromStream needs its stream for the image's whole life, so it is not disposed.
        var stream = Open("logo.png");
        return stream == null ? null : Image.FromStream(stream);
    }

    private static Stream? Open(string name) =>
        typeof(EmbeddedAssets).Assembly.GetManifestResourceStream("NetDetect.Assets." + name);
}
