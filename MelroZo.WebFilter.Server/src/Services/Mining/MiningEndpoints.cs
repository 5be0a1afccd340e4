using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services.Mining;

public static class MiningEndpoints
{
    public static void Map(WebApplication app, ServerDatabase db)
    {
        app.MapGet("/api/v1/mining/desk", () => Results.Ok(db.GetMiningDesk()));
        app.MapPost("/api/v1/mining/coins", (MiningCoinRequest req) =>
        {
            var err = db.AddMiningCoin(req.Name ?? "", req.Wallet ?? "", req.Pool ?? "", req.Algorithm ?? "");
            return err == null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { ok = false, error = err });
        });
        app.MapPost("/api/v1/mining/coins/{id:long}", (long id, MiningCoinRequest req) =>
        {
            var err = db.UpdateMiningCoin(id, req.Name ?? "", req.Wallet ?? "", req.Pool ?? "", req.Algorithm ?? "");
            return err == null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { ok = false, error = err });
        });
        app.MapDelete("/api/v1/mining/coins/{id:long}", (long id) =>
        {
            var err = db.DeleteMiningCoin(id);
            return err == null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { ok = false, error = err });
        });
        app.MapDelete("/api/v1/mining/errors", () => { db.ClearMiningErrors(); return Results.Ok(new { ok = true }); });
        app.MapPost("/api/v1/mining/enabled", (MiningEnabledRequest req) =>
        {
            db.SetMiningEnabled(req.Enabled);
            return Results.Ok(new { ok = true, enabled = req.Enabled });
        });
        app.MapPost("/api/v1/mining/mouse-hold", (MiningMouseHoldRequest req) =>
        {
            var err = db.SetMouseHoldSeconds(req.Seconds);
            return err == null ? Results.Ok(new { ok = true, seconds = req.Seconds }) : Results.BadRequest(new { ok = false, error = err });
        });
        app.MapPost("/api/v1/mining/recheck", (MiningRecheckRequest req) =>
        {
            var err = db.SetRecheckSeconds(req.Seconds);
            return err == null ? Results.Ok(new { ok = true, seconds = req.Seconds }) : Results.BadRequest(new { ok = false, error = err });
        });
        app.MapPost("/api/v1/mining/cafe-mode", (MiningCafeModeRequest req) =>
        {
            var err = db.SetCafeMode(req.Mode);
            return err == null ? Results.Ok(new { ok = true, mode = req.Mode }) : Results.BadRequest(new { ok = false, error = err });
        });
        app.MapPost("/api/v1/mining/pancafe", (MiningEnabledRequest req) =>
        {
            db.SetPanCafe(req.Enabled);
            return Results.Ok(new { ok = true, enabled = req.Enabled });
        });
        app.MapPost("/api/v1/mining/everycafe", (MiningEnabledRequest req) =>
        {
            db.SetEveryCafe(req.Enabled);
            return Results.Ok(new { ok = true, enabled = req.Enabled });
        });
        app.MapPost("/api/v1/mining/lock-monitor-off", (MiningEnabledRequest req) =>
        {
            db.SetLockMonitorOff(req.Enabled);
            return Results.Ok(new { ok = true, enabled = req.Enabled });
        });

        app.MapPost("/api/v1/mining/assign", async (MiningAssignRequest req, HashrateOcService oc, CancellationToken ct) =>
        {
            var err = db.AssignMining(req);
            if (err != null)
                return Results.BadRequest(new { ok = false, error = err });

            string? ocNote = null;
            if (req.ResetOc)
            {
                ocNote = "Güç, çekirdek, bellek ve ek parametre sıfırlandı.";
            }
            else if (req.OcIndex is { } idx && req.ComputerIds.Count > 0)
            {
                ocNote = await oc.ApplyIndexAsync(db, req.ComputerIds[0], idx, ct);
            }

            return Results.Ok(new { ok = true, note = ocNote });
        });

        app.MapGet("/api/v1/mining/oc", async (long computerId, HashrateOcService oc, CancellationToken ct) =>
        {
            var targets = db.ListMiningOcTargets(new[] { computerId });
            if (targets.Count == 0)
                return Results.NotFound();
            var t = targets[0];
            var list = await oc.ListAsync(t.Gpu, t.Algorithm, t.CoinName, ct);
            return Results.Ok(list);
        });

        app.MapGet("/api/v1/mining/order", (long computerId, string token) =>
            Results.Ok(db.GetMiningOrder(computerId, token ?? "")));
        app.MapPost("/api/v1/mining/report", (MiningReportDto req) =>
            db.ApplyMiningReport(req) ? Results.Ok(new { ok = true }) : Results.Unauthorized());

        app.MapGet("/api/v1/mining/miners/updates", async (MinerLibraryService library, CancellationToken ct) =>
            Results.Ok(await library.CheckUpdatesAsync(ct)));

        app.MapPost("/api/v1/mining/miners/{id}/update", async (
            string id, MinerLibraryService library, CancellationToken ct) =>
        {
            var err = await library.InstallLatestAsync(id, ct);
            return err == null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { ok = false, error = err });
        });
    }
}
