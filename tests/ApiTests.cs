using Xunit;

namespace CctvTracker.Tests;

public class ApiTests
{
    [Fact]
    public async Task Sign_in_asks_for_a_site_then_gives_a_token_that_the_next_start_reuses()
    {
        var api = new ApiClient(Stand.Url);
        var ask = await Assert.ThrowsAsync<SiteRequiredException>(() => api.Login(Stand.Email, Stand.Password));
        Assert.Equal(["Head Office", "Warehouse"], ask.Sites.Select(s => s.Name));
        var login = await api.Login(Stand.Email, Stand.Password, ask.Sites[1].Id);

        var session = await new ApiClient(Stand.Url) { Token = login.Token }.Session();
        Assert.Equal(("Demo Security Ltd", "Warehouse", 50), (session.Customer!.Company, session.Site!.Name, session.Plan!.MaxIps));
        Assert.Equal(1, session.Settings.HeartbeatMinutes);
    }

    [Fact]
    public async Task Refusals_carry_the_services_message_and_status()
    {
        var api = new ApiClient(Stand.Url);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.Login(Stand.Email, "wrong"));
        Assert.Equal((401, "Wrong email or password."), (wrong.Http, wrong.Message));
        var expired = await Assert.ThrowsAsync<ApiException>(() => api.Login("old@cctv.test", "demo1234"));
        Assert.Equal((402, "Your plan expired on 2024-06-30."), (expired.Http, expired.Message));
        var down = await Assert.ThrowsAsync<ApiException>(() => new ApiClient("http://127.0.0.1:9/").GetDevices());
        Assert.Equal(("network", 0), (down.Code, down.Http));
    }

    [Fact]
    public async Task Add_IP_is_listed_on_refresh_and_a_blank_address_is_refused()
    {
        var api = await Stand.SignIn();
        var ip = Stand.NewIp();
        Assert.Equal(1, (await api.AddBulk([new { ip, name = "Gate", site = "Yard", notes = "" }])).Added);
        var d = (await api.GetDevices()).Devices.Single(x => x.Ip == ip);
        Assert.Equal(("Gate", "Yard", true, "ping"), (d.Name, d.Site, d.Enabled, d.CheckType));

        var blank = await api.AddBulk([new { ip = " ", name = "", site = "", notes = "" }]);
        Assert.Equal(0, blank.Added);
        Assert.NotEmpty(blank.Errors.Single().Message);
    }

    [Fact]
    public async Task Import_rows_are_added_skipped_or_rejected_one_by_one()
    {
        var api = await Stand.SignIn();
        var (a, b) = (Stand.NewIp(), Stand.NewIp());
        var existing = (await Stand.Added(api)).Ip;
        var lines = new[] { $"{a},Lobby,Floor 1,", $"{b};;Floor 2;x", $"{existing},Again", $"{a},Twice", "300.1.2.3,Bad", ",No address" };
        var r = await api.AddBulk(lines.Select(MainForm.SplitCsv).Select(p => new { ip = p[0], name = p[1], site = p.ElementAtOrDefault(2) ?? "", notes = "" }));

        Assert.Equal((2, 2), (r.Added, r.Skipped));
        Assert.Equal([3, 4, 5, 6], r.Errors.Select(e => e.Line));
        Assert.Equal(2, r.Errors.Count(e => e.Message.StartsWith("Already")));
        var listed = (await api.GetDevices()).Devices;
        Assert.Equal(("Lobby", b), (listed.Single(d => d.Ip == a).Name, listed.Single(d => d.Ip == b).Name));
    }

    [Fact]
    public async Task Edit_is_kept_by_the_service()
    {
        var api = await Stand.SignIn();
        var d = await Stand.Added(api);
        d.Name = "Back door"; d.Site = "Floor 3"; d.Notes = "PTZ";
        await api.UpdateDevice(d);
        var again = (await api.GetDevices()).Devices.Single(x => x.Id == d.Id);
        Assert.Equal(("Back door", "Floor 3", "PTZ"), (again.Name, again.Site, again.Notes));
    }

    [Fact]
    public async Task Disable_rests_a_device_at_paused_and_enable_restarts_its_checks()
    {
        var api = await Stand.SignIn();
        var d = await Stand.Added(api);
        using var engine = new MonitorEngine(api, new AppSettings());
        async Task<string> Toggle(int enabled)
        {
            d.MonitorEnabled = enabled;
            await api.UpdateDevice(d);
            engine.SetDevices((await api.GetDevices()).Devices);
            return engine.Devices.Single(x => x.Id == d.Id).Status;
        }
        Assert.Equal("paused", await Toggle(0));
        Assert.Equal("unknown", await Toggle(1));
    }

    [Fact]
    public async Task Delete_removes_the_device_and_a_second_delete_is_refused()
    {
        var api = await Stand.SignIn();
        var d = await Stand.Added(api);
        await api.DeleteDevice(d.Id);
        Assert.DoesNotContain((await api.GetDevices()).Devices, x => x.Id == d.Id);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.DeleteDevice(d.Id))).Http);
    }

    [Fact]
    public async Task Sign_out_makes_the_service_forget_the_token()
    {
        var api = await Stand.SignIn();
        await api.Logout();
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.GetDevices())).Http);
    }
}
