/*
 * Runs sign-in, token renewal, sign-out, leaving the lock screen and connectivity tracking against
 * a StandIn server or a port where nothing listens. Each test builds its own Harness on that
 * address, so auth, API, session, sync and connectivity share one base URL.
 */
using System.Net.Http;
using System.Reflection;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;
using SELNONOR.Pharmacy.Wpf.ViewModels;

namespace SELNONOR.Tests;

public sealed class SessionTests
{
    [Fact]
    public async Task Sign_in_fills_the_session_refuses_a_wrong_password_and_renews_the_token()
    {
        await using var server = await StandIn.StartAsync();
        using var h = new Harness(server.Url);

        // A refused password throws with a message to show and leaves the session signed out.
        var refused = await Assert.ThrowsAsync<LoginRefusedException>(() => h.Auth.LoginAsync("vendeur", "wrong"));
        Assert.False(string.IsNullOrWhiteSpace(refused.Message));
        Assert.False(h.Session.IsAuthenticated);

        // "Vendeur" signs in and is stored as the key "vendeur"; this role may create sales but
        // not refund them.
        var result = await h.Auth.LoginAsync("Vendeur", "Vendeur#2025");
        Assert.False(result.Offline);
        Assert.Equal(("vendeur", "Ibrahima Fall", "PLATEAU01"), (h.Session.UserKey, h.Session.DisplayName, h.Session.TenantCode));
        Assert.True(h.Session.Has("pharmacy.sales.create"));
        Assert.False(h.Session.Has("pharmacy.sales.refund"));

        var token = h.Session.AccessToken;
        // Renewal replaces the access token, and the API accepts a call made with the new one.
        Assert.True(await h.Auth.RefreshAsync());
        Assert.NotEqual(token, h.Session.AccessToken);
        Assert.True((await h.Api.GetExpiryAsync()).Ok);

        h.Auth.Logout();
        Assert.False(h.Session.IsAuthenticated);
        Assert.False(await h.Auth.RefreshAsync());

        // «Mot de passe» leaves the lock screen for good: it no longer listens to the sync.
        new LockViewModel(h.Auth, h.Sync, h.Toast).PasswordCommand.Execute(null);
        // Reflection reads the event's backing delegate; null means no handler is left on it.
        Assert.Null(typeof(SyncService).GetField("Changed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(h.Sync));
    }

    [Fact]
    public async Task Without_the_server_an_account_never_seen_on_this_post_gets_the_network_failure()
    {
        using var h = new Harness($"http://127.0.0.1:{StandIn.FreePort()}");
        // With nothing listening and no earlier sign-in on this post, the connection error comes
        // with no HTTP status and no offline session opens.
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => h.Auth.LoginAsync("titulaire", "Titulaire#2025"));
        Assert.Null(failure.StatusCode);
        Assert.False(h.Auth.IsOfflineSession);
    }

    [Fact]
    public async Task Connectivity_goes_online_with_the_server_and_server_down_once_it_stops()
    {
        await using var server = await StandIn.StartAsync();
        using var h = new Harness(server.Url);
        var events = new List<bool>();
        h.Connectivity.StatusChanged += events.Add;

        h.Connectivity.Start();
        // The first status event reports true, and the sync service takes the same Online state.
        await Harness.Until(() => events.Count == 1);
        Assert.True(events[0]);
        Assert.Equal(ConnectionState.Online, h.Sync.State);

        // Going offline, SyncService's own handler toasts first, which the test host cannot show: read the state.
        await server.StopAsync();
        await Harness.Until(() => h.Connectivity.State == ConnectionState.ServerDown);
        Assert.False(h.Sync.IsOnline);
    }
}
