/*
 * Drives the PriviTo plugin against a local login-server process and a shell script that records
 * the address it is asked to open. Each test gets a fresh log folder and script, and the
 * constructor re-applies SetLogPath and SetParams, restoring static settings that some tests
 * change. SignIn follows the recorded authorize address and takes the code from the redirect,
 * RefreshToken trades that code for a token, and the tests check the plugin's answers and the text
 * the server prints.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The Salesforce replacement, run for the tests with Ana's contact; the login server setting points at it.
public sealed class Salesforce : StubProcess
{
    public const string Url = "http://127.0.0.1:18643";

    /// <summary>
    /// Passes the port and one contact given as name=number, and returns once the process prints
    /// its contacts line.
    /// </summary>
    public Salesforce() : base("Salesforce.exe", "18643 \"Ana Lima=+55 11 91234-5678\"", "contacts: 003000000000001 Ana Lima")
    {
        Environment.SetEnvironmentVariable("SALESFORCE_LOGIN_URL", Url);
    }
}

// One class, so that the tests, which share PriviTo's sign-in, run one at a time.
public class PriviToTests : IClassFixture<Salesforce>
{
    const string ClientId = "client-1", Secret = "s3cret-value", RedirectUri = "http://localhost/callback";
    /// <summary>
    /// A new instance per test, but clientId and authInfo are static fields, so state carries over
    /// between tests unless it is reset.
    /// </summary>
    readonly PriviTo.PriviTo priviTo = new PriviTo.PriviTo();
    readonly Salesforce salesforce;
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    readonly string browser;

    public PriviToTests(Salesforce salesforce)
    {
        this.salesforce = salesforce;
        browser = Path.Combine(folder, "browser");
        // Writing to a side file and then renaming it makes opened appear only with the whole
        // address already in it.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"" + folder + "/opening\"; mv \"" + folder + "/opening\" \"" + folder + "/opened\"\n");
        System.Diagnostics.Process.Start("chmod", "+x " + browser).WaitForExit();
        // Comes before SetParams so that SetParams' input lines land in this folder's log.
        Call(priviTo.SetLogPath(folder));
        Assert.Equal(true, Call(priviTo.SetParams(new object[] { ClientId, Secret, RedirectUri })));
    }

    static object Call(Task<object> call)
    {
        return call.GetAwaiter().GetResult();
    }

    // The address that the browser is asked to open by the call, waiting for the browser to start.
    string Opened(Func<Task<object>> call)
    {
        var opened = Path.Combine(folder, "opened");
        File.Delete(opened);
        Call(call());
        // Waits up to 100 × 50 ms, five seconds; if the file never appears, the read below throws.
        for (int i = 0; i < 100 && !File.Exists(opened); i++) System.Threading.Thread.Sleep(50);
        return File.ReadAllText(opened).Trim();
    }

    string SignIn()
    {
        var authorize = (HttpWebRequest)WebRequest.Create(Opened(() => priviTo.GetCode(new object[] { browser, ClientId, Secret, RedirectUri })));
        // The code is taken from the Location header, so redirects are not followed; a Location
        // ending in ?code=abc gives abc.
        authorize.AllowAutoRedirect = false;
        using (var response = authorize.GetResponse())
            return response.Headers["Location"].Split(new[] { "code=" }, StringSplitOptions.None)[1];
    }

    string RefreshToken()
    {
        return (string)Call(priviTo.AccessToken(new object[] { SignIn() }));
    }

    void StoreCall(string token, string type, string state, string start, string end)
    {
        // An empty answer is success; the expected call lines show the number's last nine
        // characters, 1234-5678.
        Assert.Equal("", Call(priviTo.StoreCallInformation(new object[] { "0055 11 91234-5678", 9, type, state, start, end, token })));
    }

    [Fact]
    public void SetLogPathSendsLaterLinesToThatFoldersLog()
    {
        Assert.Contains("Fun[SetParams]: input[0] = " + ClientId, File.ReadAllText(Path.Combine(folder, "PelreNia.log")));
    }

    [Fact]
    public void SetParamsRefusesAnEmptyValue()
    {
        Assert.Equal(false, Call(priviTo.SetParams(new object[] { ClientId, "", RedirectUri })));
    }

    [Fact]
    public void GetCodeOpensTheAuthorizeAddressAndRefusesAShortSecret()
    {
        Assert.Equal(Salesforce.Url + "/services/oauth2/authorize?response_type=code&client_id=" + ClientId + "&redirect_uri=" + RedirectUri,
            Opened(() => priviTo.GetCode(new object[] { browser, ClientId, Secret, RedirectUri })));
        Assert.Equal(false, Call(priviTo.GetCode(new object[] { browser, ClientId, "short", RedirectUri })));
    }

    [Fact]
    public void AccessTokenGivesTheRefreshTokenEncryptedWithTheSecretsFirstEightCharacters()
    {
        var encrypted = Convert.FromBase64String(RefreshToken());
        // The secret's first eight characters, as UTF-8, give the eight-byte key.
        var des = new DESCryptoServiceProvider { Key = Encoding.UTF8.GetBytes(Secret.Substring(0, 8)), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
        var refreshToken = Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length));
        Assert.Matches("^[0-9a-f]{32}$", refreshToken);
    }

    [Fact]
    public void AccessTokenAnswersForMissingParamsAnEmptyCodeAndARefusedCode()
    {
        var code = SignIn();
        // The answers are 402 for an empty code, a token for a code's first use, 400 when the same
        // code is refused again, and 401 once clientId is emptied.
        Assert.Equal("402", Call(priviTo.AccessToken(new object[] { "" })));
        Assert.NotEqual("", Call(priviTo.AccessToken(new object[] { code })));
        Assert.Equal("400", Call(priviTo.AccessToken(new object[] { code })));
        typeof(PriviTo.PriviTo).GetField("clientId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
        Assert.Equal("401", Call(priviTo.AccessToken(new object[] { code })));
    }

    [Fact]
    public void ClearTokenEmptiesTheSignIn()
    {
        RefreshToken();
        Call(priviTo.ClearToken());
        var authInfo = typeof(PriviTo.PriviTo).GetField("authInfo", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal("", authInfo.GetType().GetProperty("access_token").GetValue(authInfo));
    }

    [Fact]
    public void ShowContactOpensTheContactWhoseLastDigitsMatchAndCreatesOneWhenAsked()
    {
        var token = RefreshToken();
        Assert.Equal(Salesforce.Url + "/003000000000001/e", Opened(() => priviTo.ShowContact(new object[] { "0055 11 91234-5678", 9, 0, browser, token })));
        // Mode 1 with an unmatched number creates a contact, and the pattern requires its id to
        // differ from the existing contact's.
        Assert.Matches("^" + Salesforce.Url + "/003(?!000000000001)[0-9]{12}/e$", Opened(() => priviTo.ShowContact(new object[] { "+1 555 0100", 8, 1, browser, token })));
        salesforce.WaitFor("created contact");
    }

    [Fact]
    public void ShowContactAndStoreCallInformationAnswerForBadParams()
    {
        Assert.Equal("402", Call(priviTo.ShowContact(new object[] { "", 9, 0, browser, "token" })));
        Assert.Equal("402", Call(priviTo.StoreCallInformation(new object[] { "5678", 9, "Inbound", "Answered", "", "", "token" })));
        // Leaves a five-character secret set, so ShowContact answers 402 even for a valid number
        // until the next test's constructor sets the full secret again.
        Call(priviTo.SetParams(new object[] { ClientId, "short", RedirectUri }));
        Assert.Equal("402", Call(priviTo.ShowContact(new object[] { "5678", 9, 0, browser, "token" })));
    }

    [Fact]
    public void StoreCallInformationPutsTheCallInFrontOfTheDescription()
    {
        StoreCall(RefreshToken(), "Inbound", "Answered", "2026-01-02 10:00:00", "2026-01-02 10:01:01");
        // The start is formatted by current-culture DateTime.ToString, and the process prints line
        // breaks as the characters \r\n. The two times are 61 seconds apart and are expected as 2
        // minutes, so a part minute counts whole.
        salesforce.WaitFor("description: \"" + new DateTime(2026, 1, 2, 10, 0, 0) + ": Inbound call from number 1234-5678 (2 minutes)\\r\\n");
    }

    [Fact]
    public void CallLinesFollowTypeAndStateAndAMalformedTimeMakesAZeroLengthCall()
    {
        var token = RefreshToken();
        // A lowercase type and state still give the missed line, which carries no length; Busy
        // gives the not-answered line, and a start without seconds gives 0 minutes.
        StoreCall(token, "inbound", "missed", "2026-01-02 10:00:00", "2026-01-02 10:00:30");
        salesforce.WaitFor("Missed inbound call from number 1234-5678\\r\\n");
        StoreCall(token, "Outbound", "Answered", "2026-01-02 10:00:00", "2026-01-02 10:03:00");
        salesforce.WaitFor("Outbound call to number 1234-5678 (3 minutes)");
        StoreCall(token, "Outbound", "Busy", "2026-01-02 10:00:00", "2026-01-02 10:03:00");
        salesforce.WaitFor("Not answered outbound call to number 1234-5678\\r\\n");
        StoreCall(token, "Outbound", "Answered", "2026-01-02 10:00", "2026-01-02 10:03:00");
        salesforce.WaitFor("Outbound call to number 1234-5678 (0 minutes)");
    }
}
