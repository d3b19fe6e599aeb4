using System;
using System.Globalization;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// The trial and licence copy shown beside the host's resolved states.
public static class TrialCopy
{
    /// ----- Requirements card -----
    /// Fallback; production passes the host's TrialLengthDays.
    public const string CardTitle = "10-day trial";
    /// <summary>
    /// TrialCopy strings are shown next to the host's resolved states; this caption sits under the
    /// trial title.
    /// </summary>
    public const string CardCaption =
        "Everything works during the trial. Then Veltaro lets go of the keypad and the tiles and phone pad stop until you enter a licence key.";
    public const string ExpiredTitle = "Trial ended";
    public const string ExpiredCaption =
        "Veltaro has let go of the keypad; the phone pad, tiles and session tracking have stopped. A licence key brings them back.";
    public const string TrayEnded = "Trial ended · keypad released";

    /// ----- CTAs -----
    public const string BuyButton = "Buy a Licence";
    // The pricing links, tagged with where the press came from.
    public const string BuyUrlTrial = "https://veltaro.com/pricing?s=app-trial";
    /// <summary>
    /// The s tag tells the pricing page whether the press came from the trial or the licence side.
    /// </summary>
    public const string BuyUrlLicence = "https://veltaro.com/pricing?s=app-licence";

    /// Copy parameterized by the server's trial length.
    public static string CardTitleFor(int totalTrialDays) => $"{totalTrialDays}-day trial";

    /// ----- Banner copy -----
    public const string Banner3d =
        "3 days left in your trial. A licence keeps the keypad and phone pad going.";
    public const string Banner1d =
        "Trial ends tomorrow. A licence keeps the keypad and phone pad going after that.";
    public const string Banner3dTray = "3 days left in your trial";
    public const string Banner1dTray = "Your trial ends tomorrow";
    public const string DismissRow = "Dismiss";

    /// ----- PRO reasons -----
    public const string TakeoverBlocked = "The trial has ended. Enter a licence key to drive the keypad.";

    /// ----- Sync -----
    public const string AccountNotNeeded = "Sign in to sync settings and to use the phone pad. The keypad works without an account.";

    /// ----- Card countdown -----
    public static string CardDaysLeft(int days) => days == 1 ? "1 day left" : $"{days} days left";
    /// <summary>
    /// The singular is used only for exactly 1; 0 and negatives read as plural.
    /// </summary>
    public static string CardProgressLabel(int days) => days == 1 ? "1 trial day left" : $"{days} trial days left";

    /// ----- Tray -----
    public static string TrayDaysLeft(int days) => $"Trial · {(days == 1 ? "1 day" : $"{days} days")} left";

    /// ----- Online status -----
    public static string OnlineTrialStatus(int days) => $"Trial · {(days == 1 ? "1 day" : $"{days} days")} left";

    /// ----- Buy CTA -----
    public static string BuyUrl(LicenseState license) => license is LicenseState.Trial ? BuyUrlTrial : BuyUrlLicence;

    /// Stamps the install's code on the link when there is one.
    public static string WithInstallCode(string url, string? code)
        => string.IsNullOrEmpty(code) ? url : InstallCode.AppendToUrl(url, code);

    /// <inheritdoc cref="BuyUrl(LicenseState)" path="/summary"/>
    public static string BuyUrl(LicenseState license, string? installCode)
        => WithInstallCode(BuyUrl(license), installCode);
}

/// The copy for the offer itself: the banner, the post-end card, the dated notifications,
/// the tray line and the failure lines.
public static class OfferCopy
{
    /// Offer 1 banner: one line of figures, one of context.
    public const string BannerFigure = "30%";
    public const string FigureOff = "OFF";
    public const string BannerButton = "Get 30% off";
    public const string BannerHideAccessible = "Hide until Veltaro starts again";
    public const string BannerRegionAccessible = "Trial offer";

    /// Toast button.
    public const string ToastButton = "Open Veltaro";

    /// Post-end card at 25%.
    public const string CardKicker = "TRIAL ENDED";
    public const string CardFigure = "25%";
    public const string CardBody25 =
        "Veltaro has let go of the keypad, paused the phone pad and stopped its tiles and session tracking. A licence brings them back.";
    public const string CardButton25 = "Get 25% off";

    /// The card without an offer.
    public const string CardTitleBuy = "Buy a licence at veltaro.com";
    public const string CardBodyBuy =
        "Veltaro has let go of the keypad and the phone pad has paused. A licence brings back the keypad, the phone pad and the tiles.";
    public const string CardButtonBuy = "Buy at veltaro.com";
    public const string CardEnterKey = "Enter licence key";

    /// The side rows.
    public const string SideKeypad = "KEYPAD";
    public const string SideKeypadValue = "released";
    public const string SidePhonePad = "PHONE PAD";
    public const string SidePhonePadValue = "paused";
    public const string SideTiles = "TILES · TRACKING";
    public const string SideTilesValue = "stopped";
    public const string SideOffer = "OFFER";

    /// The tray status after the trial.
    public const string StatusRow = "Trial ended · keypad released";

    /// Offer failure messages.
    public const string Offline = "Connect to the internet to use this offer.";
    public const string Failed = "Veltaro couldn't open the offer. Try again in a minute.";

    /// <summary>
    /// Fixed English names, indexed by DayOfWeek (Sunday = 0) and by Month − 1, so the output never
    /// depends on the current culture.
    /// </summary>
    static readonly string[] Days = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];
    static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// The date: "Fri 12 Jul". No culture: the phrase is English by design.
    public static string Date(DateTimeOffset at, TimeZoneInfo zone)
    {
        // The date is taken in the given zone, so the day can differ from the UTC day near
        // midnight.
        var local = TimeZoneInfo.ConvertTime(at, zone).DateTime;
        return $"{Days[(int)local.DayOfWeek]} {local.Day} {Months[local.Month - 1]}";
    }

    /// The time: "18:00".
    public static string Time(DateTimeOffset at, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(at, zone).DateTime.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// The moment everywhere it's quoted: "Fri 12 Jul, 18:00".
    public static string EndText(DateTimeOffset at, TimeZoneInfo zone) => $"{Date(at, zone)}, {Time(at, zone)}";

    /// <summary>
    /// Only 1 is singular; 0 reads "0 days left", so callers that want "ends today" check for it
    /// first.
    /// </summary>
    public static string DaysLeft(int n) => n == 1 ? "1 day left" : $"{n} days left";

    /// Banner lines: inside the second-offer window a countdown over the offer's end; outside it
    /// the offer over the end and the days left.
    public static (string Primary, string Trial) BannerLines(int daysLeft, DateTimeOffset end, TimeZoneInfo zone, int secondOfferDaysLeft = 3)
        => daysLeft switch
        {
            var n when n > secondOfferDaysLeft => ("30% off a licence until your trial ends", "Ends " + EndText(end, zone) + $" · {DaysLeft(n)}"),
            >= 2 => (daysLeft + " days left in your trial", $"30% off a licence until {EndText(end, zone)}"),
            1 => ("Your trial ends tomorrow at " + Time(end, zone), $"30% off a licence until {EndText(end, zone)}"),
            _ => ("Your trial ends today at " + Time(end, zone), $"30% off a licence until {EndText(end, zone)}")
        };

    /// The tray status line during the offer month; "ends today" on the deadline's own day.
    public static string MenuTrialLine(int daysLeft) => "Trial · " + (daysLeft <= 0 ? "ends today" : DaysLeft(daysLeft)) + " · 30% off";

    /// The dated OS notifications. Title leads with the offer, body names the deadline.
    public static (string Title, string Body) Notification1(DateTimeOffset end, TimeZoneInfo zone)
        => ("30% off Veltaro until your trial ends", $"Your trial ends on {Date(end, zone)}. Open the Veltaro panel to see the offer.");

    /// <summary>
    /// The title moves from a count to "tomorrow" to "today" as days fall to 1 and then to 0 or
    /// below.
    /// </summary>
    public static (string Title, string Body) Notification2(int daysLeft, DateTimeOffset end, TimeZoneInfo zone)
        => ((daysLeft switch { >= 2 => daysLeft + " days left in your Veltaro trial", 1 => "Your Veltaro trial ends tomorrow", _ => "Your Veltaro trial ends today" }),
            $"30% off a licence until {EndText(end, zone)}.");

    /// <summary>
    /// This names only the 25% deadline's date, not the time; the card title adds the time.
    /// </summary>
    public static (string Title, string Body) Notification3(DateTimeOffset end25, TimeZoneInfo zone)
        => ("Your Veltaro trial has ended", $"Veltaro has let go of the keypad. 25% off a licence until {Date(end25, zone)}.");

    /// The post-end card headline: "25% off a licence until Fri 12 Jul, 18:00".
    public static string CardTitle25(DateTimeOffset end25, TimeZoneInfo zone) => $"25% off a licence until {EndText(end25, zone)}";

    /// The offer side row's day count on the card with days left; "ends today" on the last day.
    public static string SideOfferValue(int daysLeft) => daysLeft > 0 ? DaysLeft(daysLeft) : "ends today";
}
