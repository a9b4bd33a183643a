/*
 * Pure decision functions for the admin console: they turn screen, session and visit JSON objects
 * and keypad strings into modes, plans and amounts. ScreenState ranks kind, pairing, billing and
 * connectivity, ScreenMode layers session, visit, display-off and override on top of it, and
 * ModeTone maps the resulting mode to a tone. ScreenReachable filters the targets of
 * OverrideTargets, while PlanOverride and PlanSlideshow fold per-target state into a plan with a
 * SubKey and a count. The keypad path runs PressKey to build the string, AmountCents to turn it
 * into cents, then FormatEuros for display. No state is kept here; DisplayOffOf gets its
 * optimistic map from the caller.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElvaVik.Core;

/// <summary>
/// The admin console's behaviour, pure: mode order, slideshow intent, billing reachability,
/// and the keypad's string rules.
/// </summary>
public static partial class Model
{
    /// <summary>
    /// Cap in cents for AmountCents, so 9999,99 € is the largest amount accepted.
    /// </summary>
    public const int MaxAmountCents = 999999;

    /// <summary>
    /// A full day in minutes (24 × 60), the cap used by UntilTonightMinutes and OverrideMinutes.
    /// </summary>
    public const int OverrideMaxMinutes = 1440;

    /// <summary>
    /// How long an optimistic display-off value in DisplayOffOf outranks the one the screen
    /// reports.
    /// </summary>
    public static readonly TimeSpan Optimistic = TimeSpan.FromSeconds(60);

    public static readonly int[] OverridePresets = { 30, 60, 120 };

    /// <summary>Pairing and billing come first, then whether the screen is up.</summary>
    public static string ScreenState(JsonObject? screen)
    {
        // A display-kind object returns before pairing is checked, so it is never reported as
        // unpaired.
        if (screen != null && Json.Str(screen, "kind") == "display")
        {
            return "display";
        }

        if (screen == null || !Json.Bool(screen, "paired"))
        {
            return "unpaired";
        }

        var billing = Json.Obj(screen, "billing");
        // Unpaid is tested before blocked, so an unpaid screen whose display_allowed is false
        // still reads "unpaid".
        if (Json.Str(billing, "status") == "unpaid")
        {
            return "unpaid";
        }

        // Only an explicit false for display_allowed blocks; a null result compares unequal to
        // false.
        if (Json.Str(billing, "status") == "blocked" || Json.BoolOrNull(billing, "display_allowed") == false)
        {
            return "blocked";
        }

        return Json.Bool(screen, "online") ? "online" : "offline";
    }

    /// <summary>
    /// The mode the screen is in now, the most restrictive first.
    /// </summary>
    public static string ScreenMode(
        JsonObject? screen,
        JsonObject? session = null,
        JsonObject? visit = null,
        bool displayOff = false,
        JsonObject? @override = null)
    {
        var state = ScreenState(screen);
        // Every non-online state is returned as the mode, so an offline or blocked screen outranks
        // a running game.
        if (state != "online")
        {
            return state;
        }

        // Any session whose status is not "ended", including one with no status, counts as a game.
        if (session != null && Json.Str(session, "status") != "ended")
        {
            return "game";
        }

        if (visit != null)
        {
            return "loyalty";
        }

        if (displayOff)
        {
            return "off";
        }

        // Only presence is checked here; whether the override has expired is decided by the
        // caller, for example through ActiveOverrideOf.
        return @override != null ? "override" : "slideshow";
    }

    public static string ModeTone(string mode)
    {
        // States such as "unpaired" and "offline" have no arm of their own and fall to "muted".
        return mode switch
        {
            "slideshow" => "success",
            "game" => "game",
            "loyalty" => "coral",
            "off" => "warning",
            "override" => "accent",
            "blocked" or "unpaid" => "danger",
            "display" => "muted",
            _ => "muted"
        };
    }

    /// <summary>Staff controls reach displays that are paired, up, and not billing-blocked.</summary>
    public static bool ScreenReachable(JsonObject? screen)
    {
        // The same tests ScreenState applies on its way to "online", except that a display-kind
        // object gets no shortcut and must itself be paired and online.
        if (screen == null || !Json.Bool(screen, "paired") || !Json.Bool(screen, "online"))
        {
            return false;
        }

        var billing = Json.Obj(screen, "billing");
        var status = Json.Str(billing, "status");
        if (status == "unpaid" || status == "blocked" || Json.BoolOrNull(billing, "display_allowed") == false)
        {
            return false;
        }

        return true;
    }

    public static DateTime? ParseTime(string? value)
    {
        // Strings without an offset are read as UTC and strings with one are converted to UTC;
        // null or unparseable input yields null.
        return DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed) ? parsed : null;
    }

    /// <summary>The screen's override while its end still lies ahead, else null.</summary>
    public static JsonObject? ActiveOverrideOf(JsonObject? screen, DateTime now)
    {
        var ov = Json.Obj(screen, "override");
        if (ov != null)
        {
            var end = ParseTime(Json.Str(ov, "ends_at"));
            // The end must lie strictly after now: an override ending exactly now, or with an
            // unparseable ends_at, counts as inactive.
            if (end != null && end > now)
            {
                return ov;
            }
        }
        return null;
    }

    public sealed record OverrideTarget(string? Ulid, JsonObject Override);

    /// <summary>An override reaches every <em>reachable</em> display except the switched-off ones.</summary>
    public static List<JsonObject> OverrideTargets(IEnumerable<JsonObject?> screens, ISet<string>? off = null)
    {
        // A null set excludes nothing, because `!= true` keeps the screen; a screen without a ulid
        // is looked up as "".
        return (screens ?? Array.Empty<JsonObject?>()).Where(s => ScreenReachable(s) && off?.Contains(Json.Str(s, "ulid") ?? "") != true).ToList()!;
    }

    public sealed record OverridePlan(
        IReadOnlyList<string> Active,
        DateTime? EndsAt,
        string SubKey,
        int Count);

    /// <summary>What the operation is, given the last response per target.</summary>
    public static OverridePlan PlanOverride(IEnumerable<OverrideTarget> targets, DateTime now)
    {
        var all = (targets ?? Array.Empty<OverrideTarget>()).ToList();
        // Each override is cloned into a fresh wrapper because a JsonNode that already has a
        // parent cannot be added to another object.
        var live = all.Where(t => t.Override != null
            && ActiveOverrideOf(new JsonObject { ["override"] = t.Override.DeepClone() }, now) != null).ToList();
        DateTime? endsAt = live.Count > 0
            ? live.Max(t => ParseTime(Json.Str(t.Override, "ends_at")) ?? DateTime.MinValue)
            : null;
        // Example: three targets with one live override give SubKey "active", Count 1 and EndsAt
        // set to that override's end; with no live ones the result is "idle" with null EndsAt.
        var state = all.Count == 0 ? "none" : live.Count == 0 ? "idle" : "active";
        return new OverridePlan(live.Select(t => t.Ulid!).ToList(), endsAt, state, live.Count);
    }

    /// <summary>Minutes left in the venue's day, in its time zone, at least one.</summary>
    public static int UntilTonightMinutes(DateTime now, string timeZone)
    {
        DateTime local;
        try
        {
            // now is treated as UTC whatever its Kind; an unknown zone id falls back to now
            // unchanged.
            local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(now, DateTimeKind.Utc),
                TimeZoneInfo.FindSystemTimeZoneById(timeZone));
        }
        catch (TimeZoneNotFoundException)
        {
            local = now;
        }

        // 1439 is the minute index of 23:59. At local 22:30 this gives 1439 − 1350 = 89; at 23:59
        // it gives 0, which is raised to 1.
        var left = 1439 - (local.Hour * 60 + local.Minute);
        return Math.Min(OverrideMaxMinutes, Math.Max(1, left));
    }

    /// <summary>A custom duration in whole minutes, or null when out of range.</summary>
    public static int? OverrideMinutes(string? value)
    {
        var text = (value ?? "").Trim();
        // "90" gives 90; "0", "-5", "1441" and "1.5" all give null.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var whole)
            || whole < 1 || whole > OverrideMaxMinutes)
        {
            return null;
        }

        return whole;
    }

    public sealed record SlideshowTarget(string? Ulid, string Mode, bool Session = false, bool Visit = false, bool Off = false);

    public sealed record SlideshowAction(
        string? Ulid,
        bool DisplayOff = false,
        bool StopGame = false,
        bool CancelVisit = false,
        bool DisplayOn = false);

    public sealed record SlideshowPlan(
        bool On,
        IReadOnlyList<SlideshowAction> Actions,
        string SubKey,
        int Count);

    /// <summary>What one switch does to every display it can reach.</summary>
    public static SlideshowPlan PlanSlideshow(IEnumerable<SlideshowTarget> targets)
    {
        var list = (targets ?? Array.Empty<SlideshowTarget>()).ToList();
        // allOn needs every target in slideshow or override, and then the switch turns each
        // display off. Otherwise each target gets StopGame, CancelVisit and DisplayOn copied from
        // its Session, Visit and Off flags.
        var allOn = list.Count > 0 && list.All(t => t.Mode is "slideshow" or "override");
        var actions = list.Select(t => allOn
            ? new SlideshowAction(t.Ulid, DisplayOff: true)
            : new SlideshowAction(t.Ulid, false, t.Session, t.Visit, t.Off)).ToList();

        var games = list.Count(t => t.Mode == "game");
        var offs = list.Count(t => t.Mode == "off");
        var loyalty = list.Count(t => t.Mode == "loyalty");
        // SubKey priority is none, on, all_off, games, loyalty, then some_off. Example: modes
        // slideshow, game and off give "games" with Count 1. The some_off count can be 0 when the
        // remaining targets are in other modes.
        if (list.Count == 0)
        {
            return new SlideshowPlan(false, actions, "none", 0);
        }

        if (allOn)
        {
            return new SlideshowPlan(true, actions, "on", list.Count);
        }

        if (offs == list.Count)
        {
            return new SlideshowPlan(false, actions, "all_off", offs);
        }

        if (games > 0)
        {
            return new SlideshowPlan(false, actions, "games", games);
        }

        return loyalty > 0
            ? new SlideshowPlan(false, actions, "loyalty", loyalty)
            : new SlideshowPlan(false, actions, "some_off", offs);
    }

    /// <summary>Keypad press: up to four whole digits and two decimals.</summary>
    public static string PressKey(string amount, string key)
    {
        // A null amount is treated as empty.
        var current = amount ?? "";
        if (key == "del")
        {
            // Deleting also removes the comma when it is the last character.
            return current.Length > 0 ? current.Substring(0, current.Length - 1) : current;
        }

        if (key == ",")
        {
            // A second comma is ignored, and a leading comma becomes "0,".
            return current.Contains(',') ? current : (current.Length > 0 ? current : "0") + ",";
        }

        if (key.Length != 1 || !char.IsAsciiDigit(key[0]))
        {
            return current;
        }

        var comma = current.IndexOf(',');
        if (comma >= 0)
        {
            // Allows two decimals at most: "12,5" plus "0" gives "12,50", while "12,50" plus "1"
            // stays unchanged.
            return current.Length - comma - 1 < 2 ? current + key : current;
        }

        // Four integer digits at most, so the keypad never exceeds 9999,99, which fits
        // MaxAmountCents.
        if (current.Length >= 4)
        {
            return current;
        }

        // A lone leading zero is replaced, so "0" plus "7" gives "7".
        return current == "0" ? key : current + key;
    }

    /// <summary>The keypad's string to whole cents: separators or spaces, up to two decimals, 1..999999.</summary>
    public static int? AmountCents(string? value)
    {
        // Blanks, non-breaking spaces and the euro sign are removed anywhere, then one trailing
        // separator is dropped, so "12," reads as "12".
        var cleaned = Blanks().Replace(value ?? "", "");
        cleaned = TrailingSeparator().Replace(cleaned, "");
        // The pattern takes 1–9 integer digits and 1–2 decimals after "." or ",". For example, "1
        // 234,50" becomes 123450, while "1.234,50" fails to match.
        var match = AmountPattern().Match(cleaned);
        if (!match.Success)
        {
            return null;
        }

        var euros = long.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var hundredths = match.Groups[2].Success ? match.Groups[2].Value : "0";
        // Example: "12,5" pads to "50", so 12 × 100 + 50 = 1250. A long is used because nine
        // digits times 100 overflow an int.
        var cents = euros * 100 + int.Parse(hundredths.PadRight(2, '0'), System.Globalization.CultureInfo.InvariantCulture);
        return cents >= 1 && cents <= MaxAmountCents ? (int)cents : null;
    }

    /// <summary>A whole point per euro of the spend.</summary>
    public static int PointsFor(int? cents) => Math.Max(0, cents ?? 0) / 100;

    /// <summary>Spelled as "0,00 €".</summary>
    public static string FormatEuros(int cents)
    {
        // The :00 format pads the cents, so 7 gives "0,07 €" and 1250 gives "12,50 €".
        return $"{cents / 100},{cents % 100:00} €";
    }

    /// <summary>Optimistic display-off wins for a minute over the frame.</summary>
    public static bool DisplayOffOf(JsonObject screen, IReadOnlyDictionary<string, (bool off, DateTime at)> optimistic, DateTime now)
    {
        var off = Json.Bool(Json.Obj(screen, "device_info"), "display_off");
        var ulid = Json.Str(screen, "ulid");
        // The local value wins only while it is under a minute old and disagrees with the frame.
        // If it was set off at 10:00:00 and the frame still shows on at 10:00:30, the result is
        // off; from 10:01:00 the frame wins.
        if (ulid != null && optimistic.TryGetValue(ulid, out var mine)
            && now - mine.at < Optimistic && mine.off != off)
        {
            return mine.off;
        }

        return off;
    }

    [GeneratedRegex(@"[\s\u00A0\u202F€]")]
    private static partial Regex Blanks();

    /// <summary>The admin's gift voucher code as digits only, or null when it is not nine digits.</summary>
    public static string? GiftCodeDigits(string? value)
    {
        // "123 123 123" gives "123123123"; eight or ten digits give null.
        var digits = NonDigits().Replace(value ?? "", "");
        return digits.Length == 9 ? digits : null;
    }

    /// <summary>The admin's field wears the spoken spelling, "123 123 123" - nine digits, ignored spaces.</summary>
    public static string FormatGiftCode(string? value)
    {
        var digits = NonDigits().Replace(value ?? "", "");
        // Extra digits are cut to nine before grouping.
        if (digits.Length > 9)
        {
            digits = digits.Substring(0, 9);
        }

        // (length + 2) / 3 counts the groups, so "12345" gives two groups, "123 45", and empty
        // input gives "".
        return string.Join(" ", Enumerable.Range(0, (digits.Length + 2) / 3)
            .Select(i => digits.Substring(i * 3, Math.Min(3, digits.Length - i * 3))));
    }

    /// <summary>Where a visit stands now.</summary>
    public sealed record VisitPhase(string? Phase, int RemainingS);

    /// <summary>The clock for the phase the visit is in now. Any other status counts nothing down.</summary>
    public static VisitPhase? VisitPhaseOf(JsonObject? visit, DateTime now)
    {
        if (visit == null)
        {
            return null;
        }

        // A missing status is treated as "".
        var status = Json.Str(visit, "status") ?? "";
        if (status == "waiting")
        {
            // qr_expires_at is preferred over expires_at. At or after the deadline the phase is
            // "not_scanned". Ceiling rounds 0.2 s left up to 1, and no deadline gives "qr" with 0.
            var deadline = ParseTime(Json.Str(visit, "qr_expires_at") ?? Json.Str(visit, "expires_at"));
            var waiting = deadline != null ? Math.Max(0, (deadline.Value - now).TotalSeconds) : 0;
            return new VisitPhase(deadline != null && deadline <= now ? "not_scanned" : "qr", (int)Math.Ceiling(waiting));
        }

        if (status == "opened")
        {
            // An opened visit counts down to page_expires_at and turns "expired" once that
            // deadline passes.
            var deadline = ParseTime(Json.Str(visit, "page_expires_at"));
            var completing = deadline != null ? Math.Max(0, (deadline.Value - now).TotalSeconds) : 0;
            return new VisitPhase(deadline != null && deadline <= now ? "expired" : "opened", (int)Math.Ceiling(completing));
        }

        // Any other status passes through unchanged with no time left.
        return new VisitPhase(status, 0);
    }

    [GeneratedRegex(@"\D")]
    private static partial Regex NonDigits();

    [GeneratedRegex(@"[.,]$")]
    private static partial Regex TrailingSeparator();

    [GeneratedRegex(@"^(\d{1,9})(?:[.,](\d{1,2}))?$")]
    private static partial Regex AmountPattern();
}
