/*
 * Checks that licence activation fails with the Refusals server's error and leaves the plug-in
 * unlicensed, both when LicenseManager is called directly and when the panel's activateLicense
 * link is used. It also checks that RefreshState refuses an incomplete saved record or one dated
 * in the future. A module initializer starts the Refusals server on a free loopback port and sets
 * LANDARCHGRADE_LICENSE_URL before any test runs. All tests share the LicenseManager singleton and
 * the SettingsStore, so the last test puts back whatever record was saved before it.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DxfExport;
using Eto.Forms;
using LandArchGrade.Commands;
using LicenseServer;
using Rhino.Commands;
using Rhino.UI;
using Xunit;

namespace LandArchGrade.Tests;

/// <summary>The licence messages against the licence server stand-in that always refuses, and LicenseManager's refusing rules.</summary>
public class LicenseTests
{
    static Refusals s_server;

    // LicenseManager is a singleton whose LicenseApi reads the address once, when the plug-in loads:
    // the stand-in is started and the address set before any test of this assembly runs.
    [ModuleInitializer]
    internal static void StartRefusingServer()
    {
        // Binding to port 0 makes the OS pick a free loopback port. The listener is stopped at
        // once so that Refusals can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        s_server = Refusals.Start(port);
        Environment.SetEnvironmentVariable("LANDARCHGRADE_LICENSE_URL", s_server.Prefix + "v1/licenses/");
    }

    [Fact]
    public async Task ActivatingAKeyGetsTheRefusalAndStaysUnlicensed()
    {
        var manager = LicenseManager.GetInstance();

        var activation = await manager.ActivateAsync("ABC");
        // Evicting and reactivating goes to the same refusing server, so it must fail with the
        // same error too.
        var eviction = await manager.EvictAndActivateAsync("ABC");

        Assert.False(activation.GetSuccess());
        Assert.False(activation.GetIsLimitReached());
        Assert.Equal(Refusals.Error, activation.GetMessage());
        Assert.False(eviction.GetSuccess());
        Assert.Equal(Refusals.Error, eviction.GetMessage());
        // The refusal stays on the manager as its message, the state stays NotActivated, and no
        // record is written to the SettingsStore.
        Assert.Equal(Refusals.Error, manager.GetMessage());
        Assert.Equal(Unit.NotActivated, manager.GetState());
        Assert.False(manager.IsLicensed());
        Assert.Null(new SettingsStore().Load());
    }

    [Fact]
    public void ActivatingFromThePanelSendsTheRefusalInTheLicencePayload()
    {
        var doc = TestHost.NewDocument();
        Command.Register(new OpenWebPanelCommand());
        if (!Panels.IsPanelVisible(typeof(LagPanel).GUID))
            Command.RunByName("LagPanel", doc);
        TestHost.Idle();
        TestHost.Idle();

        var output = new StringWriter();
        TextWriter saved = Console.Out;
        Console.SetOut(output);
        try
        {
            WebView.Current.Navigate(new Uri("rhino://panel/activateLicense?key=ABC"));
            for (int i = 0; i < 200 && !output.ToString().Contains("\\u0022license\\u0022"); i++)
            {
                Thread.Sleep(50);
                TestHost.Idle();
            }
            WebView.Current.Navigate(new Uri("rhino://panel/LagAddWall"));
            TestHost.Idle();
            TestHost.Idle();
        }
        finally
        {
            Console.SetOut(saved);
        }
        string received = output.ToString().Replace("\\u0022", "\"");
        Assert.Contains("{\"type\":\"license\",\"payload\":{\"state\":\"inactive\",", received);
        Assert.Contains("\"message\":\"" + Refusals.Error + "\"", received);
        Assert.Contains("LandArchGrade is not licensed", received);
        Assert.False(LicenseManager.GetInstance().IsLicensed());
    }

    [Fact]
    public void RefreshStateRefusesWithoutACompleteRecordAndWhenTheClockWasSetBack()
    {
        var manager = LicenseManager.GetInstance();
        var store = new SettingsStore();
        var saved = store.Load();
        try
        {
            // With no saved record at all, refreshing yields NotActivated.
            store.Delete();
            manager.RefreshState();
            Assert.Equal(Unit.NotActivated, manager.GetState());

            // A record that holds only a key counts as incomplete: refreshing treats it as not
            // activated and removes it from the store.
            store.Save(new LicenseRecord { LicenseKey = "ABC-1234" });
            manager.RefreshState();
            Assert.Equal(Unit.NotActivated, manager.GetState());
            Assert.Null(store.Load());

            // A LastCheckedAt one year ahead of now is read as the clock having been set back,
            // which gives Invalid rather than NotActivated.
            store.Save(new LicenseRecord { LicenseKey = "ABC-1234", InstallationId = "1", LastCheckedAt = DateTime.UtcNow.AddYears(1) });
            manager.RefreshState();
            Assert.Equal(Unit.Invalid, manager.GetState());
            Assert.False(manager.IsLicensed());
        }
        finally
        {
            // Deleting and refreshing recomputes the singleton's state from an empty store. The
            // earlier record, if there was one, is then written back without another refresh.
            store.Delete();
            manager.RefreshState();
            if (saved != null)
                store.Save(saved);
        }
    }
}
