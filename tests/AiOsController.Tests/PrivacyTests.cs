using AiOsController.Core.Privacy;
using Xunit;

namespace AiOsController.Tests;

public class PrivacyTests
{
    private static Redactor New() => new("alice", "server01");

    [Theory]
    [InlineData("inet 192.168.1.20/24", "inet [LAN_IP_1]/24")]
    [InlineData("via 203.0.113.7:443.", "via [PUBLIC_IP_1]:443.")]
    [InlineData("inet6 2001:db8::5/64", "inet6 [IPV6_1]/64")]
    [InlineData("ether 00:1a:2b:3c:4d:5e up", "ether [MAC_1] up")]
    [InlineData("Physical AA-BB-CC-DD-EE-0F", "Physical [MAC_1]")]
    [InlineData(@"cd /home/alice && dir C:\Users\ALICE\x", @"cd /home/[USER_1] && dir C:\Users\[USER_1]\x")]
    [InlineData("Server01 is up", "[HOST_1] is up")]
    [InlineData("DB_PASSWORD=hunter2 pwd: 'abc' x", "DB_PASSWORD=[PASSWORD_1] pwd: '[PASSWORD_2]' x")]
    [InlineData("{\"api_key\": \"sk-123\"}", "{\"api_key\": \"[KEY_1]\"}")]
    [InlineData("Authorization: Bearer eyJ.abc-d", "Authorization: Bearer [KEY_1]")]
    [InlineData("id AKIAABCDEFGHIJKLMNOP", "id [KEY_1]")]
    [InlineData("a\n-----BEGIN RSA PRIVATE KEY-----\nMIIE\n-----END RSA PRIVATE KEY-----\nb", "a\n[KEY_1]\nb")]
    [InlineData("Serial Number: PF2ABC12", "Serial Number: [SERIAL_1]")]
    [InlineData("SerialNumber\r\n5CG1234XYZ", "SerialNumber\r\n[SERIAL_1]")]
    public void MasksEachKind(string input, string expected) => Assert.Equal(expected, New().Mask(input));

    [Theory]
    [InlineData("lo 127.0.0.1 mask 255.255.255.0 any 0.0.0.0 ::1 fe80::1a2b:3c4d at 12:30:45")]
    [InlineData("root on pc, serial console, ver 1.2.3.4.5")]
    public void LeavesHarmlessValues(string input) => Assert.Equal(input, new Redactor("root", "pc").Mask(input));

    [Fact]
    public void SameValueKeepsTokenAndDescribeCounts()
    {
        var r = New();
        Assert.Equal("[LAN_IP_1] [LAN_IP_2] [LAN_IP_1] [MAC_1] [USER_1]", r.Mask("10.0.0.1 10.0.0.2 10.0.0.1 aa:bb:cc:dd:ee:ff alice"));
        Assert.Equal("[USER_1] at [LAN_IP_2]", r.Mask("ALICE at 10.0.0.2"));
        Assert.Equal("2 IP addresses, 1 MAC address, 1 user name", Redactor.Describe(r.Entries));
    }

    [Fact]
    public void UnmaskRestoresKnownTokens()
    {
        var r = New();
        r.Mask("ssh Alice@10.0.0.5");
        Assert.Equal("ssh alice@10.0.0.5 # [LAN_IP_9]", r.Unmask("ssh [USER_1]@[LAN_IP_1] # [LAN_IP_9]"));
    }

    [Fact]
    public void MaskingTwiceIsStable()
    {
        var r = New();
        var once = r.Mask("alice 10.0.0.1 password=x token: y serial 12345 AKIAABCDEFGHIJKLMNOP");
        Assert.Equal(once, r.Mask(once));
        Assert.Equal(6, r.Entries.Count);
    }
}
