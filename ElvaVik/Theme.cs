using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace ElvaVik;

/// <summary>
/// Light or dark as Windows' setting for apps says. The window takes these brushes as
/// DynamicResource, so a change of the setting redraws it without a restart.
/// </summary>
public static class Theme
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static void Apply()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Personalize);
        // Missing value means light, as Windows itself reads it.
        var dark = key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        Set("WindowBackground", dark ? "#202020" : "#F9F9F9");
        Set("WindowText", dark ? "#F3F3F3" : "#1A1A1A");
        // One brush for each Model.ModeTone.
        Set("Tone.success", dark ? "#6CCB5F" : "#0F7B0F");
        Set("Tone.game", dark ? "#B9A3FF" : "#6B3FD4");
        Set("Tone.coral", dark ? "#FF8F7A" : "#C9452E");
        Set("Tone.warning", dark ? "#FCE100" : "#9D5D00");
        Set("Tone.accent", dark ? "#60CDFF" : "#005FB8");
        Set("Tone.danger", dark ? "#FF99A4" : "#C42B1C");
        Set("Tone.muted", dark ? "#A0A0A0" : "#6E6E6E");
    }

    public static void Follow()
    {
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Raised on a system thread; the brushes belong to the dispatcher's.
            if (e.Category == UserPreferenceCategory.General) Application.Current.Dispatcher.Invoke(Apply);
        };
    }

    private static void Set(string key, string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }
}
