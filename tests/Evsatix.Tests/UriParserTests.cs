/*
 * Checks the three URI parsers one by one. RdpUriParser turns an rdp URI into an array of
 * arguments and silently drops entries that break a rule. SmbUriParser and SshUriParser return
 * component records and throw FormatException when anything breaks a rule.
 */
using Stratus.WindowsClient.Utility;

namespace Evsatix.Tests;

public class RdpUriParserTests
{
    [Fact]
    public void MapsKnownParametersToMstscArguments()
    {
        var args = RdpUriParser.Parse(
            "rdp://full%20address=s:host.example.com:3390&desktopwidth=i:1280&use%20multimon=i:1&screen%20mode%20id=i:2&gatewayhostname=s:gw.example.com/");

        // Each key maps to one switch: full address keeps its port in /v, desktopwidth gives /w,
        // use multimon=1 gives /multimon, screen mode id=2 gives /f, and gatewayhostname gives /g
        // without the trailing slash.
        Assert.Equal(new[] { "/v:host.example.com:3390", "/w:1280", "/multimon", "/f", "/g:gw.example.com" }, args);
    }

    [Fact]
    public void DropsEntriesThatBreakARule()
    {
        // None of these entries yields an argument. Among them are a host starting with '-', a
        // height of 5000, a width written with '+', multimon 0, a repeated full address differing
        // only in case, and an empty key.
        var args = RdpUriParser.Parse(
            "rdp://full%20address=s:-bad host&desktopheight=i:5000&desktopwidth=i:+800&use%20multimon=i:0" +
            "&Full%20Address=s:other&prompt%20for%20credentials%20on%20client=s:1&=s:x&screen%20mode%20id=i:1");

        Assert.Empty(args);
    }

    [Fact]
    public void RejectsOtherSchemes()
    {
        Assert.Empty(RdpUriParser.Parse("http://full%20address=s:host"));
    }
}

public class SmbUriParserTests
{
    [Fact]
    public void SplitsCredentialsShareAndPath()
    {
        // Escapes are decoded per part: %5C becomes the domain's backslash and %40 the password's
        // '@'. Only the first ':' splits user from password, and doubled and trailing slashes
        // vanish from the path.
        var components = SmbUriParser.Parse("smb://DOMAIN%5Cuser:p%40ss:word@fileserver/share//dir/sub%20dir/");

        Assert.Equal(new SmbUriComponents(@"\\fileserver\share", @"\\fileserver\share\dir\sub dir", @"DOMAIN\user", "p@ss:word"),
            components);
    }

    [Fact]
    public void HostOnlyOpensTheServer()
    {
        // With no share, the share and credentials are empty and the path is the bare server.
        Assert.Equal(new SmbUriComponents("", @"\\fileserver", "", ""), SmbUriParser.Parse("smb://fileserver"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("ftp://host/share")]
    [InlineData("smb://")]
    [InlineData("smb://host/share/../other")]
    [InlineData("smb://host/share/a%3Ab")]
    [InlineData("smb://ho%0Ast/share")]
    [InlineData("smb://..")]
    [InlineData("smb://:pw@host/share")]
    [InlineData("smb://-user@host/share")]
    [InlineData("smb://user@host")]
    public void RejectsWhatBreaksARule(string uri)
    {
        // Among the rejected cases are '..' segments, an encoded ':' or newline, an empty user
        // before a password, a user starting with '-', and credentials given without a share.
        Assert.Throws<FormatException>(() => SmbUriParser.Parse(uri));
    }
}

public class SshUriParserTests
{
    [Fact]
    public void ReadsUserHostAndPort()
    {
        // The scheme matches regardless of case, and the trailing slash is ignored.
        Assert.Equal(new SshUriComponents("host.example.com", "first.last", 2222),
            SshUriParser.Parse("SSH://first.last@host.example.com:2222/"));
    }

    [Fact]
    public void ReadsABracketedIpv6Host()
    {
        // The brackets are stripped from an IPv6 host. A missing user gives an empty string and a
        // missing port gives null.
        Assert.Equal(new SshUriComponents("fe80::1", "", null), SshUriParser.Parse("ssh://[fe80::1]"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("rdp://host")]
    [InlineData("ssh://-oProxyCommand=x")]
    [InlineData("ssh://user@")]
    [InlineData("ssh://-l@host")]
    [InlineData("ssh://host:0")]
    [InlineData("ssh://host:+22")]
    [InlineData("ssh://[fe80::1")]
    [InlineData("ssh://[fe80::1]x")]
    public void RejectsWhatBreaksARule(string uri)
    {
        // Rejected forms include a host or user starting with '-', a missing host, port 0 or a
        // signed port, and an unclosed bracket or text after the closing one.
        Assert.Throws<FormatException>(() => SshUriParser.Parse(uri));
    }
}
