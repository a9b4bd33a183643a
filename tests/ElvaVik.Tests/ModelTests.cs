/*
 * Pins the pure rules in Model using fixed inputs and a fixed clock. The rules cover keypad entry,
 * amount parsing, gift codes, how a screen's state and mode are ranked, the plans behind the
 * slideshow and override switches, visit countdowns, minutes until tonight, and how long a local
 * display command is trusted. Helpers build minimal screens and targets, so each assertion changes
 * only one field.
 */
using System.Text.Json.Nodes;
using ElvaVik.Core;

namespace ElvaVik.Tests;

public class ModelTests
{
    private static readonly DateTime Now = new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// ISO round-trip text of a moment relative to Now, the form in which deadline fields are read.
    /// </summary>
    private static string At(double seconds) => Now.AddSeconds(seconds).ToString("O");

    /// <summary>
    /// Folds the keys through PressKey starting from an empty entry, as the keypad does.
    /// </summary>
    private static string Keys(params string[] keys) => keys.Aggregate("", Model.PressKey);

    [Fact]
    public void KeypadKeepsFourWholeDigitsTwoDecimalsAndOneComma()
    {
        // A leading zero is replaced, a lone comma gets a 0 in front, a second comma is ignored, a
        // third decimal and a fifth whole digit are dropped, and del removes the last character.
        Assert.Equal("5", Keys("0", "5"));
        Assert.Equal("0,", Keys(","));
        Assert.Equal("12,5", Keys("1", "2", ",", ",", "5"));
        Assert.Equal("1,25", Keys("1", ",", "2", "5", "9"));
        Assert.Equal("9999", Keys("9", "9", "9", "9", "9"));
        Assert.Equal("12", Keys("1", "2", "3", "del"));
        // del on an empty entry keeps it empty, and neither an unknown key nor a multi-character
        // one adds anything.
        Assert.Equal("", Keys("del", "x", "12"));
    }

    [Fact]
    public void AmountReadsOneSeparatorUpToTwoDecimalsWithinRange()
    {
        // A comma or a dot separates the decimals, and spaces and the euro sign are skipped: "1
        // 234.56 €" is 123456 cents.
        Assert.Equal(1250, Model.AmountCents("12,5"));
        Assert.Equal(1200, Model.AmountCents("12,"));
        Assert.Equal(123456, Model.AmountCents("1 234.56 €"));
        // Two separators, three decimals, a zero amount and anything from 10000 up all give null.
        Assert.Null(Model.AmountCents("1.234,56"));
        Assert.Null(Model.AmountCents("1,234"));
        Assert.Null(Model.AmountCents("0,00"));
        Assert.Null(Model.AmountCents("10000"));
        Assert.Null(Model.AmountCents("123456789012"));
        Assert.Null(Model.AmountCents(null));
        // Points are whole euros, so 1299 cents earns 12.
        Assert.Equal(12, Model.PointsFor(Model.AmountCents("12,99")));
        Assert.Equal("12,05 €", Model.FormatEuros(1205));
    }

    [Fact]
    public void GiftCodeIsNineDigitsSpelledInThrees()
    {
        // Spaces and dashes are dropped, and exactly nine digits must remain. Eight or ten digits
        // give null.
        Assert.Equal("123456789", Model.GiftCodeDigits(" 123 456-789 "));
        Assert.Null(Model.GiftCodeDigits("12345678"));
        Assert.Null(Model.GiftCodeDigits("1234567890"));
        // Formatting groups the digits in threes as typed, so a partial code ends with a short
        // group. Non-digits are dropped and digits past the ninth are cut.
        Assert.Equal("123 456 7", Model.FormatGiftCode("1234567"));
        Assert.Equal("123 456 789", Model.FormatGiftCode("123a456789999"));
        Assert.Equal("", Model.FormatGiftCode(null));
    }

    /// <summary>
    /// Billing status and display_allowed default to null, so each call changes only the named
    /// fields of a paired, online screen.
    /// </summary>
    private static JsonObject Screen(bool paired = true, bool online = true, string? billing = null,
        bool? allowed = null, string? kind = null) => new JsonObject
    {
        ["ulid"] = "S", ["kind"] = kind, ["paired"] = paired, ["online"] = online,
        ["billing"] = new JsonObject { ["status"] = billing, ["display_allowed"] = allowed }
    };

    [Fact]
    public void ScreenStateRanksDisplayPairingBillingThenOnline()
    {
        // A display kind outranks being unpaired and unpaid, and a missing screen counts as
        // unpaired.
        Assert.Equal("display", Model.ScreenState(Screen(paired: false, billing: "unpaid", kind: "display")));
        Assert.Equal("unpaired", Model.ScreenState(Screen(paired: false, billing: "unpaid")));
        Assert.Equal("unpaired", Model.ScreenState(null));
        Assert.Equal("unpaid", Model.ScreenState(Screen(billing: "unpaid", allowed: false)));
        // display_allowed false blocks even an active subscription, and a blocked status wins over
        // being offline.
        Assert.Equal("blocked", Model.ScreenState(Screen(billing: "active", allowed: false)));
        Assert.Equal("blocked", Model.ScreenState(Screen(billing: "blocked", online: false)));
        Assert.Equal("offline", Model.ScreenState(Screen(online: false)));
        Assert.Equal("online", Model.ScreenState(Screen(billing: "active")));

        // In these cases, being offline or not allowed to display makes a screen unreachable, as
        // does being an unpaired display.
        Assert.True(Model.ScreenReachable(Screen()));
        Assert.False(Model.ScreenReachable(Screen(online: false)));
        Assert.False(Model.ScreenReachable(Screen(allowed: false)));
        Assert.False(Model.ScreenReachable(Screen(kind: "display", paired: false)));
    }

    [Fact]
    public void ScreenModePutsStateThenGameVisitOffOverride()
    {
        var game = new JsonObject { ["status"] = "running" };
        var ended = new JsonObject { ["status"] = "ended" };
        var visit = new JsonObject();
        var ov = new JsonObject();
        // Any state other than online wins over everything else, even a running game.
        Assert.Equal("offline", Model.ScreenMode(Screen(online: false), game, visit, true, ov));
        // A session with no status counts as a game. An ended session falls through to the visit,
        // then to the display-off flag, then to the override.
        Assert.Equal("game", Model.ScreenMode(Screen(), new JsonObject(), visit, true, ov));
        Assert.Equal("loyalty", Model.ScreenMode(Screen(), ended, visit, true, ov));
        Assert.Equal("off", Model.ScreenMode(Screen(), ended, null, true, ov));
        Assert.Equal("override", Model.ScreenMode(Screen(), null, null, false, ov));
        Assert.Equal("slideshow", Model.ScreenMode(Screen()));
        // The tone is danger for unpaid and muted for offline.
        Assert.Equal("danger", Model.ModeTone("unpaid"));
        Assert.Equal("muted", Model.ModeTone("offline"));
    }

    private static Model.SlideshowTarget T(string ulid, string mode, bool session = false, bool visit = false, bool off = false)
        => new Model.SlideshowTarget(ulid, mode, session, visit, off);

    [Fact]
    public void SlideshowSwitchTurnsAllOffOnlyWhenAllShowIt()
    {
        // When every screen shows the slideshow or an override, the switch is On and each action
        // turns a display off.
        var on = Model.PlanSlideshow([T("a", "slideshow"), T("b", "override")]);
        Assert.True(on.On);
        Assert.Equal(("on", 2), (on.SubKey, on.Count));
        Assert.All(on.Actions, a => Assert.True(a.DisplayOff && !a.DisplayOn));

        // When every screen is off, the switch is off and each action turns a display back on.
        var allOff = Model.PlanSlideshow([T("a", "off", off: true), T("b", "off", off: true)]);
        Assert.Equal(("all_off", 2, false), (allOff.SubKey, allOff.Count, allOff.On));
        Assert.All(allOff.Actions, a => Assert.True(a.DisplayOn && !a.DisplayOff));

        // In a mix, games rank first in the sub-key and the count covers only the game screen.
        // Each action fixes its own target: stop the game, cancel the visit, or turn the display
        // on. The slideshow screen needs no action.
        var mixed = Model.PlanSlideshow([T("a", "game", session: true), T("b", "loyalty", visit: true), T("c", "off", off: true), T("d", "slideshow")]);
        Assert.Equal(("games", 1), (mixed.SubKey, mixed.Count));
        Assert.Equal([true, false, false, false], mixed.Actions.Select(a => a.StopGame));
        Assert.Equal([false, true, false, false], mixed.Actions.Select(a => a.CancelVisit));
        Assert.Equal([false, false, true, false], mixed.Actions.Select(a => a.DisplayOn));

        // Loyalty outranks some_off, and no targets at all give none with a count of 0.
        Assert.Equal(("loyalty", 1), Sub(Model.PlanSlideshow([T("a", "loyalty", visit: true), T("b", "off", off: true)])));
        Assert.Equal(("some_off", 1), Sub(Model.PlanSlideshow([T("a", "slideshow"), T("b", "off", off: true)])));
        Assert.Equal(("none", 0), Sub(Model.PlanSlideshow([])));
    }

    private static (string, int) Sub(Model.SlideshowPlan plan) => (plan.SubKey, plan.Count);

    [Fact]
    public void OverridePlanCountsRunningOnesAndTheirLatestEnd()
    {
        // One override ended a second ago, and two are still running until +60 and +600 seconds.
        var ended = new Model.OverrideTarget("a", new JsonObject { ["ends_at"] = At(-1) });
        var soon = new Model.OverrideTarget("b", new JsonObject { ["ends_at"] = At(60) });
        var late = new Model.OverrideTarget("c", new JsonObject { ["ends_at"] = At(600) });

        var active = Model.PlanOverride([ended, soon, late], Now);
        Assert.Equal(("active", 2), (active.SubKey, active.Count));
        Assert.Equal(["b", "c"], active.Active);
        // EndsAt is the later of the two running ends, Now plus 600 seconds.
        Assert.Equal(Now.AddSeconds(600), active.EndsAt);
        Assert.Equal(("idle", 0), (Model.PlanOverride([ended], Now).SubKey, Model.PlanOverride([ended], Now).Count));
        Assert.Equal("none", Model.PlanOverride([], Now).SubKey);

        // An ends_at that does not parse as a time means no active override.
        Assert.Null(Model.ActiveOverrideOf(new JsonObject { ["override"] = new JsonObject { ["ends_at"] = "soon" } }, Now));
        // Minutes are read as a trimmed whole number. A fraction, 0 and 1441 are refused.
        Assert.Equal(30, Model.OverrideMinutes(" 30 "));
        Assert.Null(Model.OverrideMinutes("1.5"));
        Assert.Null(Model.OverrideMinutes("0"));
        Assert.Null(Model.OverrideMinutes("1441"));
    }

    [Fact]
    public void VisitPhaseCountsDownTheDeadlineOfItsStatus()
    {
        Assert.Null(Model.VisitPhaseOf(null, Now));
        // The QR deadline is 9.2 seconds away and reads as 10, so seconds round up.
        var waiting = new JsonObject { ["status"] = "waiting", ["qr_expires_at"] = At(9.2), ["expires_at"] = At(100) };
        Assert.Equal(new Model.VisitPhase("qr", 10), Model.VisitPhaseOf(waiting, Now));
        // Once the QR deadline passes without a scan, the phase is not_scanned at 0.
        Assert.Equal(new Model.VisitPhase("not_scanned", 0), Model.VisitPhaseOf(waiting, Now.AddSeconds(10)));
        var noQr = new JsonObject { ["status"] = "waiting", ["expires_at"] = At(100) };
        // Without a QR deadline, the visit's own expires_at is counted. With no deadline at all
        // the count is 0.
        Assert.Equal(new Model.VisitPhase("qr", 100), Model.VisitPhaseOf(noQr, Now));
        Assert.Equal(new Model.VisitPhase("qr", 0), Model.VisitPhaseOf(new JsonObject { ["status"] = "waiting" }, Now));
        // An opened visit counts down page_expires_at and ignores the QR deadline that has already
        // passed. A second after the page deadline it is expired.
        var opened = new JsonObject { ["status"] = "opened", ["page_expires_at"] = At(30), ["qr_expires_at"] = At(1) };
        Assert.Equal(new Model.VisitPhase("opened", 30), Model.VisitPhaseOf(opened, Now));
        Assert.Equal(new Model.VisitPhase("expired", 0), Model.VisitPhaseOf(opened, Now.AddSeconds(31)));
        Assert.Equal(new Model.VisitPhase("credited", 0), Model.VisitPhaseOf(new JsonObject { ["status"] = "credited" }, Now));
    }

    [Fact]
    public void TonightIsMinutesToMidnightInTheVenueZone()
    {
        // 21:30 UTC in January is 22:30 in Brussels.
        Assert.Equal(89, Model.UntilTonightMinutes(new DateTime(2026, 1, 15, 21, 30, 0), "Europe/Brussels"));
        // At 23:59 venue time, 1 minute is still returned.
        Assert.Equal(1, Model.UntilTonightMinutes(new DateTime(2026, 1, 15, 22, 59, 0), "Europe/Brussels"));
        // An unknown zone id leaves the time as given, so 22:30 still gives 89.
        Assert.Equal(89, Model.UntilTonightMinutes(new DateTime(2026, 1, 15, 22, 30, 0), "Nowhere/Unknown"));
    }

    [Fact]
    public void DisplayOffTrustsTheLocalCommandForAMinute()
    {
        var screen = new JsonObject { ["ulid"] = "S", ["device_info"] = new JsonObject { ["display_off"] = false } };
        // The local command turned the display off at Now, while the reported device_info still
        // says on.
        var sent = new Dictionary<string, (bool, DateTime)> { ["S"] = (true, Now) };
        // The command wins for under a minute: at 59 seconds the display counts as off, and at 61
        // the reported value counts.
        Assert.True(Model.DisplayOffOf(screen, sent, Now.AddSeconds(59)));
        Assert.False(Model.DisplayOffOf(screen, sent, Now.AddSeconds(61)));
        // With no device_info and no sent command, the display counts as on.
        Assert.False(Model.DisplayOffOf(new JsonObject { ["ulid"] = "S" }, new Dictionary<string, (bool, DateTime)>(), Now));
    }
}
