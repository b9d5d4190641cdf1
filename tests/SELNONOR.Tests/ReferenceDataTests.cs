using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;

namespace SELNONOR.Tests;

public sealed class ReferenceDataTests
{
    [Fact]
    public async Task Reference_data_comes_from_the_server_then_from_the_cache_once_it_is_down()
    {
        await using var server = await StandIn.StartAsync();
        using var h = new Harness(server.Url);
        await h.Auth.LoginAsync("titulaire", "Titulaire#2025");

        Assert.Equal(8, await h.Api.RefreshCatalogAsync());
        var page = await h.Api.GetMedicationsAsync("Doliprane", 1, 10);
        Assert.False(page.FromCache);
        Assert.Equal((184, "DOL24A"), (page.Value!.Items.Single().OnHandQuantity, page.Value.Items[0].NextLotCode));
        var expiry = (await h.Api.GetExpiryAsync()).Value!;
        Assert.Equal(["Expired", "Days30", "Days60", "Days90", "Beyond"], expiry.Buckets.Select(b => b.Code));
        Assert.Equal(expiry.Rows.Length, expiry.Buckets.Sum(b => b.BatchCount));
        Assert.Equal(30, (await h.Api.GetDashboardAsync(30)).Value!.PeriodDays);
        Assert.Equal(2, await h.Api.RefreshPatientsAsync());
        Assert.Single(h.Api.LoadPatients(), p => p.HasInsurer);
        var officine = await h.Api.RefreshOfficineAsync();
        Assert.False(string.IsNullOrWhiteSpace(officine?.DisplayName));
        var found = await h.Api.CheckInteractionsAsync([Seed.Coumadine, Seed.Aspirine]);
        Assert.Equal(DrugInteractionSeverity.Contraindication, Assert.Single(found!).Severity);

        // From here on every answer must come from what the online calls above stored.
        await server.StopAsync();
        Assert.True((await h.Api.GetExpiryAsync()).FromCache);
        Assert.True((await h.Api.GetDashboardAsync(30)).FromCache);
        // A lower-case partial name still finds the cached medication, so the search runs over the
        // cached catalog.
        var offline = await h.Api.GetMedicationsAsync("doli", 1, 10);
        Assert.True(offline.FromCache);
        Assert.Equal("Doliprane", offline.Value!.Items.Single().CommercialName);
        Assert.Equal(officine!.DisplayName, (await h.Api.RefreshOfficineAsync())!.DisplayName);
        // An interaction check gives null offline, even for a pair checked successfully before.
        Assert.Null(await h.Api.CheckInteractionsAsync([Seed.Coumadine, Seed.Aspirine]));
        // The dashboard is cached per period. 30 days was fetched above and 7 days never was, so
        // this call fails with an unreachable-server error.
        var never = await h.Api.GetDashboardAsync(7);
        Assert.False(never.Ok);
        Assert.Contains("injoignable", never.Error);
    }

    [Fact]
    public void The_offline_cache_treats_a_missing_or_unreadable_entry_as_a_miss()
    {
        using var h = new Harness();
        var cache = new OfflineCache(h.Db);
        Assert.Null(cache.Load<OfficineInfo>("officine:info"));
        Assert.Null(cache.LastWriteUtc("officine:info"));

        cache.Save("officine:info", new OfficineInfo { TradeName = "Pharmacie du Plateau" });
        Assert.Equal("Pharmacie du Plateau", cache.Load<OfficineInfo>("officine:info")!.DisplayName);
        // Corrupting the stored JSON makes Load give null instead of throwing.
        h.Db.Run(cn => LocalDb.Exec(cn, "UPDATE cache_entry SET json = '{broken';"));
        Assert.Null(cache.Load<OfficineInfo>("officine:info"));
    }
}
