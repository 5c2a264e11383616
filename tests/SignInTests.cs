/*
 * Tests sign-in by device identifier, driven entirely through taps after Launch. They check that a
 * signed-in session survives a relaunch. They check that a device with no identifier gets an error
 * and no token. They check that the tutorial can be paged, finishes once and is stored, then
 * reopened only from settings.
 */
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Jaltador.Tests.Player;

namespace Jaltador.Tests;

public class SignInTests
{
    [Fact]
    public void DeviceLoginKeepsTheSessionForTheNextStart()
    {
        using var player = new Player();
        player.Launch();
        Press("ورود با این دستگاه");
        Press("رد کردن آموزش");
        var profile = player.State["profile"];
        Assert.True(Sees("درود، " + profile["name"]), Device.Dump());
        Assert.Contains(Persian.Digits((int)profile["gold"]), Device.Dump());
        Assert.Contains(Persian.Digits((int)profile["score"]), Device.Dump());
        // The second launch must sign in from the stored session, without showing the sign-in
        // button.
        player.Launch();
        Assert.True(Sees("درود، " + profile["name"]), Device.Dump());
        Assert.DoesNotContain("ورود با این دستگاه", Device.Dump());
    }

    [Fact]
    public void DeviceWithoutIdentifierShowsWhyItCannotSignIn()
    {
        using var player = new Player();
        // The device identifier is the engine's unsupported value, so sign-in is refused before
        // any token is stored.
        player.Launch(SystemInfo.unsupportedIdentifier);
        Press("ورود با این دستگاه");
        Assert.True(Sees("شناسه دستگاه در دسترس نیست."), Device.Dump());
        Assert.True(Sees("ورود با این دستگاه"), Device.Dump());
        // Token stays empty after the failed sign-in.
        Assert.Equal("", Token);
    }

    [Fact]
    public void TutorialPagesForwardAndBackThenNeverReturns()
    {
        using var player = new Player();
        player.Launch();
        Press("ورود با این دستگاه");
        Assert.True(Sees("درود؛ به شهرزاد خوش آمدید"), Device.Dump());
        Press("بعدی");
        Assert.True(Sees("سفر را از تهران آغاز کنید"), Device.Dump());
        Press("قبلی");
        Assert.True(Sees("درود؛ به شهرزاد خوش آمدید"), Device.Dump());
        // Back on page one, four next presses reach the last tutorial page, which holds the start
        // button.
        for (int page = 0; page < 4; page++) Press("بعدی");
        Press("آغاز سفر");
        Assert.True(Sees("درود،"), Device.Dump());
        // Finishing the tutorial stores the onboarding flag, so later launches skip it.
        Assert.Equal(1, PlayerPrefs.GetInt("onboarding-v1", 0));
        player.Launch();
        Assert.True(Sees("درود،"), Device.Dump());
        Assert.DoesNotContain("آغاز سفر", Device.Dump());
        Press("Settings gear");
        // Settings can reopen the tutorial, and skipping it returns home.
        Press("آموزش آغاز بازی");
        Assert.True(Sees("درود؛ به شهرزاد خوش آمدید"), Device.Dump());
        Press("رد کردن آموزش");
        Assert.True(Sees("درود،"), Device.Dump());
    }
}
