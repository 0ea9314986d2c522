using RalteLio.Protocols;

namespace RalteLio.Desktop;

/// <summary>Connection details recognised from pasted text: a bare IP or domain (optionally host:port), an
/// ftp:// ftpes:// (explicit FTPS) ftps:// (implicit FTPS) or sftp:// address with user:password@host:port/path,
/// or a multi-line account block holding host, user and password, each field at most once.</summary>
internal sealed record ConnectionAddress(string Host, RemoteProtocol? Protocol, int? Port, string? UserName, string? Password, string? RemoteDirectory)
{
    public static bool TryParse(string? text, out ConnectionAddress? address)
    {
        // Lines are trimmed and empty ones dropped. A single line without a space or a full-width
        // colon is read as an address, and anything else as an account block. Empty text returns
        // false.
        var lines = (text ?? "").Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        address = lines.Length == 1 && !lines[0].Contains(' ') && !lines[0].Contains('：') ? Single(lines[0]) : lines.Length > 0 ? Block(lines) : null;
        return address is not null;
    }

    private static ConnectionAddress? Single(string text)
    {
        RemoteProtocol? protocol = null;
        string? user = null, password = null, directory = null;
        var scheme = text.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            protocol = text[..scheme].ToLowerInvariant() switch
            {
                "ftp" => RemoteProtocol.Ftp,
                "ftpes" => RemoteProtocol.FtpsExplicit,
                "ftps" => RemoteProtocol.FtpsImplicit,
                "sftp" => RemoteProtocol.Sftp,
                _ => null
            };
            if (protocol is null) return null;
            text = text[(scheme + 3)..];
            // Only the text before the first '/' is searched, and its last '@' is used. The
            // password may therefore contain '@' and ':', while the user name cannot contain ':'.
            var at = text.Split('/')[0].LastIndexOf('@');
            if (at >= 0)
            {
                var credentials = text[..at];
                var colon = credentials.IndexOf(':');
                user = Uri.UnescapeDataString(colon < 0 ? credentials : credentials[..colon]);
                password = colon < 0 ? null : Uri.UnescapeDataString(credentials[(colon + 1)..]);
                text = text[(at + 1)..];
            }
            var slash = text.IndexOf('/');
            if (slash >= 0)
            {
                // The path is unescaped and trailing '/' removed; "/" alone gives no directory.
                var path = Uri.UnescapeDataString(text[slash..]).TrimEnd('/');
                directory = path.Length == 0 ? null : path;
                text = text[..slash];
            }
        }
        // Without a scheme, the whole text is host[:port] and the protocol stays null.
        if (!TryHost(text, out var host, out var port)) return null;
        return new ConnectionAddress(host, protocol, port, string.IsNullOrEmpty(user) ? null : user, password, directory);
    }

    private static bool TryHost(string text, out string host, out int? port)
    {
        host = text;
        port = null;
        var close = text.StartsWith('[') ? text.IndexOf(']') : -1;
        // For a bracketed host, the port colon is searched after ']'. Otherwise a colon is a port
        // separator only when it is the only one, so a bare IPv6 address stays a host. For
        // example, "[::1]:2121" gives host "::1" and port 2121.
        var colon = close >= 0 ? text.IndexOf(':', close) : text.IndexOf(':') == text.LastIndexOf(':') ? text.IndexOf(':') : -1;
        if (colon >= 0)
        {
            if (!int.TryParse(text[(colon + 1)..], out var value) || value is < 1 or > 65535) return false;
            host = text[..colon];
            port = value;
        }
        if (close >= 0) host = host.Trim('[', ']');
        return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }

    private static ConnectionAddress? Block(string[] lines)
    {
        var fields = new Dictionary<string, string>();
        foreach (var line in lines)
        {
            // The separator is the first ':', full-width colon or '='. A line with none, or
            // starting with one, is ignored.
            var separator = line.IndexOfAny([':', '：', '=']);
            if (separator <= 0) continue;
            var key = line[..separator].Replace(" ", "").ToLowerInvariant();
            var value = line[(separator + 1)..].Trim();
            // The first matching category wins in this order, so a key containing both "user" and
            // "pass" counts as password. "ip" must match the whole key.
            string? field =
                key.Contains("密码") || key.Contains("口令") || key.Contains("pass") || key.Contains("pwd") ? "password" :
                key.Contains("端口") || key.Contains("port") ? "port" :
                key.Contains("用户") || key.Contains("账号") || key.Contains("帐号") || key.Contains("账户") || key.Contains("登录") || key.Contains("user") || key.Contains("login") ? "user" :
                key.Contains("目录") || key.Contains("路径") || key.Contains("path") || key.Contains("dir") ? "directory" :
                key.Contains("主机") || key.Contains("服务器") || key.Contains("地址") || key.Contains("host") || key.Contains("server") || key == "ip" ? "host" : null;
            if (field is null || value.Length == 0) continue;
            // A repeated field rejects the whole block.
            if (!fields.TryAdd(field, value)) return null;
        }
        // Host, user and password are required. The host value is parsed like a single line, so it
        // may carry a scheme, port and path.
        if (!fields.TryGetValue("host", out var hostText) || !fields.ContainsKey("user") || !fields.ContainsKey("password")) return null;
        var address = Single(hostText);
        if (address is null) return null;
        int? port = address.Port;
        if (fields.TryGetValue("port", out var portText))
        {
            // A port line overrides any port in the host text.
            if (!int.TryParse(portText, out var value) || value is < 1 or > 65535) return null;
            port = value;
        }
        // A directory line counts only if it starts with '/'; otherwise the host text's path is
        // kept.
        var directory = fields.TryGetValue("directory", out var path) && path.StartsWith('/') ? path.TrimEnd('/') : address.RemoteDirectory;
        // The block's user and password replace any credentials in the host text.
        return address with { Port = port, UserName = fields["user"], Password = fields["password"], RemoteDirectory = string.IsNullOrEmpty(directory) ? null : directory };
    }
}
