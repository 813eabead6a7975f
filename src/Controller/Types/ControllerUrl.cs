namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The base address of a controller, parsed from a URL such as "https://host:port/" or "host:port"
/// (https is assumed). Query and fragment are dropped; the path always ends with '/'.
/// </summary>
public class ControllerUrl
{
    /// <exception cref="FormatException">not an https URL with a host</exception>
    public ControllerUrl(string url)
    {
        var text = url?.Trim() ?? string.Empty;
        if (!text.Contains("://"))
        {
            text = "https://" + text;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host))
        {
            throw new FormatException($"'{url}' is not a controller URL.");
        }

        var path = uri.AbsolutePath.EndsWith('/') ? uri.AbsolutePath : uri.AbsolutePath + "/";
        Url = new UriBuilder(uri.Scheme, uri.Host, uri.Port, path).Uri;
    }

    /// <summary>The base URI, e.g. https://host:port/.</summary>
    public Uri Url { get; }

    public string Host => Url.Host;

    public int Port => Url.Port;

    public override string ToString() => Url.ToString();
}
