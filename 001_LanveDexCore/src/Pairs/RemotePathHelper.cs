/*
 * Normalises remote paths to a slash-separated form with leading and trailing slashes, and builds
 * parents and joins on top of that form.
 */
namespace LanveDex.Core.Pairs;

public static class RemotePathHelper
{
    public static string FormatRemotePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";
        var p = path.Trim().Replace('\\', '/');
        if (!p.StartsWith('/'))
            p = "/" + p;
        if (p.Length > 1 && !p.EndsWith('/'))
            p += "/";
        return p;
    }

    /// <summary>
    /// Examples: "/a/b/c/" gives "/a/b/", while "/a/" or "/" gives "/".
    /// </summary>
    public static string GetParent(string path)
    {
        var p = path.Trim().Trim('/');
        if (string.IsNullOrEmpty(p))
            return "/";
        var parts = p.Split('/');
        if (parts.Length <= 1)
            return "/";
        return "/" + string.Join('/', parts[..^1]) + "/";
    }

    /// <summary>
    /// Separators are trimmed from both inputs, so joining "/a" and "b/" gives "/a/b/"; an empty
    /// child returns the formatted parent.
    /// </summary>
    public static string JoinRemote(string parent, string child)
    {
        var p = FormatRemotePath(parent);
        var c = child.Trim().Trim('/').Trim('\\');
        if (string.IsNullOrEmpty(c))
            return p;
        if (p == "/")
            return FormatRemotePath("/" + c);
        return FormatRemotePath(p.TrimEnd('/') + "/" + c);
    }
}
