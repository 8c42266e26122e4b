/*
 * Two in-process instances of the app are joined. The backup's outgoing HTTP clients are routed
 * into the master's test server. SetRoleAsync writes each role and one shared secret to its
 * database and pushes it into RedundancyRuntime. The test then polls both runtimes until each has
 * seen the other's heartbeat data. The second test hand-builds a heartbeat with a current
 * timestamp but a foreign secret, and expects the master to refuse it without registering anyone.
 */
using System.Net;
using System.Text;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// The signed heartbeat between two instances of the program: the backup's RedundancyHostedService
/// posts to the master's <c>/api/redundancy/heartbeat</c> through the master's test server and reads
/// the signed reply, both ends with the real RedundancyCrypto.
/// </summary>
public class RedundancyHeartbeatTests
{
    [Fact]
    public async Task BackupIsRegisteredAndReadsTheMastersReply()
    {
        // Both ends get the same secret, because a signature made with one secret verifies only
        // with that secret.
        var secret = RedundancyCrypto.NewSecret();
        using var master = new LedPlayerFactory();
        await SetRoleAsync(master, RedundancyRole.Master, null, secret);
        // Display 7 playing playlist 3 at epoch 1234 is what the backup must later find in
        // MasterPlaying.
        master.Services.GetRequiredService<PlayerStateService>().UpdateState(7,
            new PlayerState("Match", 0, 1, "Scene", 10, false, false, DateTimeOffset.UtcNow, PlaylistId: 3, EpochMs: 1234));
        using var backup = new LedPlayerFactory
        {
            TestServices = s => s.AddSingleton<IHttpClientFactory>(new MasterClients(master))
        };
        // The test server has no real listening address, so this feature supplies one; the asserts
        // below show the master records it as the slave's address.
        var addresses = new ServerAddressesFeature();
        addresses.Addresses.Add("http://192.0.2.10:5242");
        backup.Server.Features.Set<IServerAddressesFeature>(addresses);
        await SetRoleAsync(backup, RedundancyRole.Slave, master.Server.BaseAddress.ToString(), secret);

        var masterRt = master.Services.GetRequiredService<RedundancyRuntime>();
        var backupRt = backup.Services.GetRequiredService<RedundancyRuntime>();
        // Polls every 100 ms for at most 300 rounds (about 30 s). It stops once the master knows a
        // slave by this machine's name and the backup holds the master's playing list; on a
        // timeout the asserts below fail.
        for (int i = 0; i < 300 && (masterRt.GetSlave(Environment.MachineName) is null || backupRt.MasterPlaying.Count == 0); i++)
            await Task.Delay(100);

        // Both instances load the same assembly, so each side reports this version.
        var version = typeof(Program).Assembly.GetName().Version!.ToString();
        var slave = masterRt.GetSlave(Environment.MachineName);
        Assert.NotNull(slave);
        Assert.Equal(version, slave.Version);
        Assert.Equal("http://192.0.2.10:5242", slave.Address);
        Assert.Equal("http://192.0.2.10:5242", masterRt.FreshestSlaveUrl());   // the controllers' PeerUrl

        // The fingerprint the master computes now is compared with the one the backup received.
        var (content, _) = await master.Services.GetRequiredService<ContentFingerprintService>().GetAsync(DateTimeOffset.UtcNow);
        Assert.Equal(version, backupRt.LastMasterVersion);
        Assert.Equal(content, backupRt.MasterContentFingerprint);
        var playing = Assert.Single(backupRt.MasterPlaying);
        Assert.Equal((7, 3, 1234.0), (playing.DisplayId, playing.PlaylistId, playing.EpochMs));
        Assert.NotNull(backupRt.MasterPlan);
        // The master has no licence: it lends none.
        Assert.False(backupRt.LastMasterLicensed);
        Assert.False(backupRt.HasFreshMasterLicense(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task HeartbeatSignedWithAnotherSecretIsRefused()
    {
        using var master = new LedPlayerFactory();
        await SetRoleAsync(master, RedundancyRole.Master, null, RedundancyCrypto.NewSecret());
        var body = Encoding.UTF8.GetBytes("{\"machineName\":\"intruder\"}");
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/redundancy/heartbeat") { Content = new ByteArrayContent(body) };
        req.Headers.Add(RedundancyCrypto.TimestampHeader, ts.ToString());
        // The timestamp is current and the canonical form matches the request; only the secret
        // differs, so the signature alone causes the 401.
        req.Headers.Add(RedundancyCrypto.SignatureHeader, RedundancyCrypto.Sign(RedundancyCrypto.NewSecret(),
            RedundancyCrypto.CanonicalHttp(ts, "POST", "/api/redundancy/heartbeat", body)));

        using var resp = await master.CreateClient().SendAsync(req);

        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
        Assert.Empty(master.Services.GetRequiredService<RedundancyRuntime>().Slaves);
    }

    /// <summary>
    /// Writes the role, master address and secret to the first AppConfig row, then passes the same
    /// entity to Reload so the running runtime is updated, not only the database.
    /// </summary>
    private static async Task SetRoleAsync(LedPlayerFactory app, RedundancyRole role, string? masterAddress, string secret)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var cfg = await db.AppConfigs.FirstAsync();
        cfg.RedundancyRole = role;
        cfg.MasterAddress = masterAddress;
        cfg.RedundancySecret = secret;
        await db.SaveChangesAsync();
        app.Services.GetRequiredService<RedundancyRuntime>().Reload(cfg);
    }

    /// <summary>The backup's outgoing HTTP goes to the master's test server.</summary>
    private sealed class MasterClients(LedPlayerFactory master) : IHttpClientFactory
    {
        /// <summary>
        /// The name is ignored: every client goes to the master's in-memory server.
        /// </summary>
        public HttpClient CreateClient(string name) => new(master.Server.CreateHandler());
    }
}
