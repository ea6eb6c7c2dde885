using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using AuthClientElectron;
using Xunit;

// One class, so that the tests, which share Startup's client, run one at a time.
public class StartupTests
{
    const string Redirect = "https://app.example/callback?code=c1&username=ana";
    readonly Startup startup = new Startup();

    public StartupTests()
    {
        // xUnit builds a new instance for each test, so every test starts after an InitAuthClient
        // for production.
        Call(startup.InitAuthClient(Payload("offeringIdWin", "Offering.Test", "appToken", "app-token", "environment", "production")));
    }

    static ExpandoObject Payload(params string[] pairs)
    {
        IDictionary<string, object> payload = new ExpandoObject();
        for (int i = 0; i < pairs.Length; i += 2) payload[pairs[i]] = pairs[i + 1];
        return (ExpandoObject)payload;
    }

    static object Call(Task<object> call)
    {
        return call.GetAwaiter().GetResult();
    }

    [Fact]
    public void InitAuthClientKeepsThePreviousClientForAnUnknownEnvironment()
    {
        var client = Call(startup.InitAuthClient(Payload("offeringIdWin", "Offering.Test", "appToken", "app-token", "environment", "Production")));
        Assert.NotNull(client);
        // An environment it doesn't know ("moon") leaves the client from the call before in place,
        // so the same object comes back.
        Assert.Same(client, Call(startup.InitAuthClient(Payload("offeringIdWin", "Offering.Test", "appToken", "app-token", "environment", "moon"))));
    }

    [Fact]
    public void LoginUrlIsTheGivenPageForTheOfferingAndAMalformedBaseGivesNone()
    {
        Assert.Equal("https://signin.example/login?offering_id=Offering.Test", Call(startup.GetLoginUrlAsync(Payload("baseLoginUrl", "https://signin.example/login"))));
        // A base that isn't an absolute URL answers an empty string, not an error.
        Assert.Equal("", Call(startup.GetLoginUrlAsync(Payload("baseLoginUrl", "not a url"))));
    }

    [Fact]
    public void SignInReturnsTheUserNameAndARedirectWithoutOneGivesNone()
    {
        Assert.Equal("ana", Call(startup.SignInWithBearerTokenAsync(Redirect)));
        // A redirect without a username parameter signs no one in and answers empty.
        Assert.Equal("", Call(startup.SignInWithBearerTokenAsync("https://app.example/callback?code=c2")));
    }

    [Fact]
    public void StatusFollowsSignInAndSignOut()
    {
        // Other tests leave a user signed in, so this relies on the constructor's InitAuthClient
        // to start over.
        Assert.Equal("NotAuthorized", Call(startup.CheckStatusAsync(null)));
        Call(startup.SignInWithBearerTokenAsync(Redirect));
        Assert.Equal("Authorized", Call(startup.CheckStatusAsync(null)));
    }

    [Fact]
    public void OauthHeaderIsTheWholeBearerHeaderWhileSignedIn()
    {
        Assert.Equal("", Call(startup.GetOauthHeaderAsync(null)));
        Call(startup.SignInWithBearerTokenAsync(Redirect));
        Assert.Matches("^Bearer [0-9a-f]{32}$", (string)Call(startup.GetOauthHeaderAsync(null)));
    }

    [Fact]
    public void ClientHeaderIsAnAppTokenAloneAndLeavesTheUserSignedIn()
    {
        Call(startup.SignInWithBearerTokenAsync(Redirect));
        var user = (string)Call(startup.GetOauthHeaderAsync(null));
        var app = (string)Call(startup.GetClientAuthorizationHeaderAsync(null));
        Assert.Matches("^[0-9a-f]{32}$", app);
        // The app token must differ from the user's token, and fetching it must leave the user
        // header as it was.
        Assert.NotEqual("Bearer " + app, user);
        Assert.Equal(user, Call(startup.GetOauthHeaderAsync(null)));
    }

    [Fact]
    public void SignOutAndDeleteAllDataDropTheSignIn()
    {
        Call(startup.SignInWithBearerTokenAsync(Redirect));
        Assert.Equal(true, Call(startup.SignOutAsync(null)));
        Assert.Equal("NotAuthorized", Call(startup.CheckStatusAsync(null)));
        Call(startup.SignInWithBearerTokenAsync(Redirect));
        Assert.Equal(true, Call(startup.DeleteAllDataAsync(null)));
        Assert.Equal("", Call(startup.GetOauthHeaderAsync(null)));
    }
}
