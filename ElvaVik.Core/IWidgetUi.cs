using System.Text.Json.Nodes;

namespace ElvaVik.Core;

/// <summary>
/// What the Controller asks of the window around it. Every call comes on the thread that runs the
/// Controller, so an implementation may touch its controls directly.
/// </summary>
public interface IWidgetUi
{
    /// <summary>The Controller's state moved: redraw from it.</summary>
    void Changed();

    void Toast(string message, ToastAction? action = null, int seconds = 4);

    /// <summary>A reward request the staff has not seen yet.</summary>
    void Gift(JsonObject request);

    /// <summary>"expired" (sign in again) or "selection_lost" (choose an establishment again).</summary>
    void LoggedOut(string reason);
}

/// <summary>A toast's single button, such as undoing a credit.</summary>
public sealed record ToastAction(string Label, Action Run);
