using System;
using System.Threading.Tasks;
using MiUsbFix;
using Xunit;

public class SubscriptionTests
{
    [Fact]
    public async Task CodesAreRefusedWithThePanelsMessage()
    {
        using (new StandIns(false))
        {
            // Trial, plan and guest redemption all relay the panel's refusal, even for an empty
            // guest code.
            foreach (Func<Task> redeem in new Func<Task>[] {
                () => Subscription.StartTrialAsync("ABC123"), () => Subscription.ActivateAsync("PLANO-1234"), () => Subscription.ActivateGuestAsync("") })
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(redeem);
                Assert.Equal("Código não reconhecido pelo painel.", error.Message);
            }
            // A refused code must not leave any credential stored.
            Assert.False(Subscription.HasDevice || Subscription.UsingTrial || Subscription.HasGuestDevice);
        }
    }

    [Fact]
    public async Task DeviceGetsItsCustomerLink()
    {
        using (var stand = new StandIns(false))
        {
            stand.SeedCredential("device");
            Assert.StartsWith("https://atendimento.example/c/", await Subscription.CustomerLinkAsync());
        }
    }

    [Fact]
    public async Task GuestGetsARedirectorKeyInThePilotEdition()
    {
        using (var stand = new StandIns(false))
        {
            stand.SeedCredential("guest");
            Assert.StartsWith("URT-", await Subscription.RedirectorKeyAsync());
        }
    }

    [Fact]
    public async Task EndedTrialAndUnknownCredentialAreTold()
    {
        using (var stand = new StandIns(false))
        {
            // The trial ended a minute ago, written in UTC with a trailing Z.
            stand.SeedCredential("trial", DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ"));
            await Assert.ThrowsAsync<TrialEndedException>(() => Subscription.TrialUntilAsync());
            await Assert.ThrowsAsync<TrialEndedException>(() => Subscription.CustomerLinkAsync());
            // EndTrial drops the trial credential, so the next call asks for activation rather
            // than reporting the ended trial.
            Subscription.EndTrial();
            await Assert.ThrowsAsync<ActivationRequiredException>(() => Subscription.CustomerLinkAsync());
            Activation.WriteProtected(System.IO.Path.Combine(Pilot.Profile, "device.dpapi"), System.Text.Encoding.UTF8.GetBytes("device-unknown"));
            await Assert.ThrowsAsync<ActivationRequiredException>(() => Subscription.ConnectAsync());
        }
    }

    [Fact]
    public async Task RunningTrialTellsItsEnd()
    {
        using (var stand = new StandIns(false))
        {
            stand.SeedCredential("trial", "2099-01-02T03:04:05Z");
            // The panel gives the end in UTC, and TrialUntilAsync returns it in local time.
            Assert.Equal(new DateTime(2099, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), await Subscription.TrialUntilAsync());
        }
    }
}

/// <summary>Runs only in test.sh's second pass, against the technician (subscription) build.</summary>
[Trait("Category", "technician")]
public class TechnicianEditionTests
{
    [Fact]
    public async Task TicketedTunnelConnectsAtTheIssuedAddress()
    {
        // Fails at once if run against a build where subscriptions are not enabled.
        Assert.True(Subscription.Enabled);
        using (var stand = new StandIns())
        {
            stand.SeedCredential("device");
            using (var tunnel = new Tunnel())
            {
                await tunnel.StartAsync();
                Assert.Equal(TunnelState.Connected, tunnel.State);
                // The issued public port falls in 41000–41999 and replaces the fixed 40009 of the
                // pilot edition.
                Assert.Matches("^vps\\.example:41[0-9]{3}$", tunnel.Address);
                var port = int.Parse(tunnel.Address.Split(':')[1]);
                Assert.True(StandIns.Listening(port));
            }
            Assert.StartsWith("URT-", await Subscription.RedirectorKeyAsync());
        }
    }
}
