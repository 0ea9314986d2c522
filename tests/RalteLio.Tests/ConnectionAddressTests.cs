using RalteLio.Desktop;
using RalteLio.Protocols;

namespace RalteLio.Tests;

// Quick connect from a pasted address: ConnectionAddress (linked from the desktop) is what SiteEditor.RecognizeAddress fills the form from.
public class ConnectionAddressTests
{
    [Fact]
    public void QuickConnectRecognisesPastedFtpesAddressWithEscapedCredentials()
    {
        Assert.True(ConnectionAddress.TryParse("ftpes://us%40er:p%3Ass@127.0.0.1:2121/www/", out var address));
        Assert.Equal(new ConnectionAddress("127.0.0.1", RemoteProtocol.FtpsExplicit, 2121, "us@er", "p:ss", "/www"), address);
    }

    [Theory]
    [InlineData("example.com", "example.com", null, null)]
    [InlineData("ftp.example.com:2222", "ftp.example.com", null, 2222)]
    [InlineData("ftp://ftp.example.com/", "ftp.example.com", RemoteProtocol.Ftp, null)]
    [InlineData("ftps://[::1]:990", "::1", RemoteProtocol.FtpsImplicit, 990)]
    [InlineData("sftp://backup.example.com", "backup.example.com", RemoteProtocol.Sftp, null)]
    public void RecognisesBareHostsAndEachScheme(string text, string host, RemoteProtocol? protocol, int? port)
    {
        Assert.True(ConnectionAddress.TryParse(text, out var address));
        Assert.Equal(new ConnectionAddress(host, protocol, port, null, null, null), address);
    }

    [Fact]
    public void RecognisesAccountBlockAndIgnoresOtherLines()
    {
        Assert.True(ConnectionAddress.TryParse("FTP 信息\r\n主机：ftp.example.com\r\n端口: 21\r\nFTP 用户名：demo\r\n密码：s3:cret\r\n目录=/site/", out var address));
        Assert.Equal(new ConnectionAddress("ftp.example.com", null, 21, "demo", "s3:cret", "/site"), address);
    }

    [Theory]
    [InlineData("")]
    [InlineData("http://example.com")]
    [InlineData("example.com:70000")]
    [InlineData("not a host")]
    [InlineData("主机：a.example.com\n用户：demo")]
    [InlineData("主机：a.example.com\n用户：demo\n密码：x\n口令：y")]
    public void RejectsTextWithoutAUsableAddress(string text) => Assert.False(ConnectionAddress.TryParse(text, out _));
}
