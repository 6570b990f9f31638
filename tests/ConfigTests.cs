/*
 * Checks how GTServiceConfig reads, checks and corrects settings, each case written by
 * InProcess.Configure into a fresh program folder under the computer name testhost. ConfRight
 * tells whether the checks passed and the in-memory log holds the reasons. The cases cover
 * encrypted credentials, per-computer overrides, refused values and values the config replaces.
 */
using service.Config;
using service.Tests.Support;
using Xunit;

namespace service.Tests;

public class ConfigTests
{
    /// <summary>
    /// Base settings that pass alone; cases append lines, and an appended line for a key already
    /// here is the value the case tests.
    /// </summary>
    private const string Main = "service.type = main\nservice.rest.baseaddress = 127.0.0.1\nservice.rest.port = 5880\n";

    /// <summary>The depot that the service finds above its program folder, here above the test's bin folder.</summary>
    private static readonly string OwnDepot =
        Path.Combine(Directory.GetParent(AppContext.BaseDirectory)!.Parent!.Parent!.FullName, "caddepot");

    [Fact]
    public void EncryptedSyncUserAndPasswordAreDecoded()
    {
        // Encode wraps the user under marker '-' and the password under '!', and the config must
        // decrypt both back to plain text.
        var config = InProcess.Configure(Main +
            $"service.sync.user = {Credentials.Encode("ftpuser", '-')}\nservice.sync.password = {Credentials.Encode("pa55 word", '!')}\n");

        Assert.True(config.ConfRight, InProcess.Log);
        Assert.Equal("ftpuser", config["service.sync.user"]);
        Assert.Equal("pa55 word", config["service.sync.password"]);
    }

    [Theory]
    [InlineData("ftpuser", "!", "is not a username")]
    [InlineData("-AAAAbbbb", "!", "is not a username. \nError:")]
    [InlineData("-", "secret", "is not a password")]
    [InlineData("-", "!AAAAbbbb", "is not a password. \nError:")]
    public void CredentialWithoutMarkerOrThatDoesNotDecryptIsRefused(string user, string password, string message)
    {
        // A '-' user or '!' password stands for a well-encoded value, so each case spoils just
        // one: a value without its marker is refused, and a marked one that fails to decrypt also
        // logs an Error line.
        var config = InProcess.Configure(Main +
            $"service.sync.user = {(user == "-" ? Credentials.Encode("ftpuser", '-') : user)}\n" +
            $"service.sync.password = {(password == "!" ? Credentials.Encode("pw", '!') : password)}\n");

        Assert.False(config.ConfRight);
        Assert.Contains(message, InProcess.Log);
    }

    [Fact]
    public void ComputerFileOverridesUnknownKeysAndCommentsAreIgnored()
    {
        // gt_service_testhost.cfg matches the computer name Configure sets and wins over the main
        // file (interval 7 over 5), the otherhost file is ignored, and the commented handler line
        // leaves the file handler.
        var config = InProcess.Configure(Main + "; service.sync.handler = http\nservice.unknown = 1\nservice.sync.interval = 5\n",
            ("gt_service_testhost.cfg", "service.sync.interval = 7\nservice.rest.port = 6000\n"),
            ("gt_service_otherhost.cfg", "service.rest.port = 7000\n"));

        Assert.True(config.ConfRight, InProcess.Log);
        Assert.Equal("7", config["service.sync.interval"]);
        Assert.Equal("6000", config["service.rest.port"]);
        // BaseUrl is built from the base address and the overridden port.
        Assert.Equal("http://127.0.0.1:6000", GTServiceConfig.BaseUrl);
        Assert.Equal("file", config["service.sync.handler"]);
        Assert.False(config.ContainsKey("service.unknown"));
        Assert.Contains("Key \"service.unknown\" from file\"gt_service_main.cfg\" does not exist", InProcess.Log);
    }

    [Theory]
    [InlineData(Main + "service.type = hub", "service.type is not defined well. Use either main or satellite")]
    [InlineData(Main + "service.sync.handler = smb", "service.sync.handler is not defined well. Use either file, http or ftp")]
    [InlineData(Main + "service.type = satellite\nservice.sync.source = {depot}", "Main and Satellite folders must not be equal")]
    [InlineData(Main + "service.type = satellite\nservice.sync.handler = ftp\nservice.sync.source = /depot", "is either empty or uses invalid characters: /depot. Cannot start synchronisation")]
    [InlineData(Main + "service.rest.baseaddress = localhost", "It seems, service should be a satellite. But config says main.")]
    [InlineData("service.type = main\nservice.rest.baseaddress = 127.0.0.1", "RestPort and Rest BaseAddress must be filled")]
    [InlineData(Main + "service.rest.baseaddress = no such host", "Invalid RestBaseAddress http://no such host:5880")]
    public void CheckThatFailsMakesConfRightFalse(string settings, string message)
    {
        // With a base directory of /r/t/bin/, GetParent gives /r/t/bin and two Parents give /r, so
        // {depot} becomes /r/caddepot, the depot the service finds itself.
        var config = InProcess.Configure(settings.Replace("{depot}", OwnDepot));

        Assert.False(config.ConfRight);
        Assert.Contains(message, InProcess.Log);
    }

    [Fact]
    public void BadIntervalAndMainSourceAreCorrected()
    {
        // A negative interval becomes 60 and a relative main source becomes the depot found above
        // the program folder; both are replaced, so ConfRight stays true.
        var config = InProcess.Configure(Main + "service.sync.interval = -3\nservice.sync.source = relative/depot\n");

        Assert.True(config.ConfRight, InProcess.Log);
        Assert.Equal("60", config["service.sync.interval"]);
        Assert.Equal(OwnDepot, config["service.sync.source"]);
    }
}
