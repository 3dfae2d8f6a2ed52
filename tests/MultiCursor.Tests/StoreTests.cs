using MultiCursor.Windows.Engine;
using StoreServer;
using Xunit;

namespace MultiCursor.Tests;

public class StoreTests
{
    static AppStore NewStore(string? url = null)
    {
        // Each store gets its own new temp folder, so saved state never carries over between
        // tests.
        var store = new AppStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"), "state.json"));
        store.State.StoreUrl = url;
        return store;
    }

    [Theory]
    [InlineData("https://store.example/", true)]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("http://store.example/", false)]
    [InlineData("ftp://127.0.0.1/", false)]
    [InlineData(null, false)]
    public void Base_keeps_https_and_local_http_only(string? url, bool kept)
        => Assert.Equal(kept, new StoreApi(NewStore(url)).Base != null);

    [Fact]
    public void Pass_is_open_without_a_store_then_counts_the_trial_down()
    {
        Assert.Equal("open", new StoreApi(NewStore()).Pass().State);
        // The trial counts only once a store URL is set; without one, Pass is open.
        var store = NewStore("http://127.0.0.1:1/");
        var api = new StoreApi(store);
        Assert.Equal(("trial", 14), (api.Pass().State, api.Pass().DaysLeft));
        // 13.9 days gone leaves 0.1 day, which still counts as 1 day left, so days are rounded up.
        // At exactly 14 days the pass is expired.
        store.State.TrialStart = DateTime.UtcNow.AddDays(-13.9);
        Assert.Equal(("trial", 1), (api.Pass().State, api.Pass().DaysLeft));
        store.State.TrialStart = DateTime.UtcNow.AddDays(-14);
        Assert.Equal("expired", api.Pass().State);
    }

    [Fact]
    public async Task Checkout_stays_unpaid_and_a_paid_order_brings_no_licence_that_verifies()
    {
        using var server = Store.OnFreePort();
        var store = NewStore(server.Address);
        var api = new StoreApi(store);
        var launch = await api.Checkout("credits:5", "me@example.com", default);
        Assert.StartsWith(server.Address, launch.Checkout);
        Assert.Equal("me@example.com", store.State.BillingEmail);

        // The test server never marks an order paid by itself, so this poll only ends when the 1.5
        // s cancel fires, and then gives null.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        Assert.Null(await api.Poll(launch.Order, launch.PollToken, cancel.Token, 1));
        Assert.Equal("pending", (await api.Order(launch.Order)).GetProperty("status").GetString());

        server.MarkPaid(launch.Order);
        // The paid order's licence carries random signature bytes, so it is not stored: Licenses
        // stays empty and Restore counts 0.
        Assert.Null(await api.Poll(launch.Order, launch.PollToken, default, 0));
        Assert.Empty(store.State.Licenses);
        Assert.Equal(0, await api.Restore("me@example.com", launch.Order));
        // No paid order has this id, so the server answers notFound and Restore gives null rather
        // than 0.
        Assert.Null(await api.Restore("me@example.com", "unknown"));
    }

    [Fact]
    public async Task Without_credits_or_a_pass_nothing_is_spent_or_fetched()
    {
        using var server = Store.OnFreePort();
        var api = new StoreApi(NewStore(server.Address));
        Assert.Equal(0, api.CreditsLeft);
        Assert.False(await api.Redeem("glass"));
        Assert.Null(await api.CheckUpdate());
    }

    [Fact]
    public void Settings_are_written_and_read_back_and_a_failed_write_gives_its_reason()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"), "state.json");
        var store = new AppStore(path);
        Assert.Single(store.State.Cursors);
        // The single default cursor starts on a free skin.
        Assert.Equal(0, store.Skins.First(s => s.Id == store.State.Cursors[0].SkinId).Price);
        store.State.Language = "ko";
        store.State.AutoRoles.Add(new AutoRole { Name = "a", CanClick = false });
        Assert.Null(store.Save());

        var again = new AppStore(path);
        Assert.Equal("ko", again.State.Language);
        Assert.False(again.State.AutoRoles[0].CanClick);
        // CanScroll was never set, yet it reads back true, so its default survives the save and
        // load.
        Assert.True(again.State.AutoRoles[0].CanScroll);

        var blocked = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        File.WriteAllText(blocked, "a file, not a folder");
        // The parent of this path is a file, so the write fails; Save returns a reason instead of
        // throwing.
        Assert.NotNull(new AppStore(Path.Combine(blocked, "state.json")).Save());
    }
}
