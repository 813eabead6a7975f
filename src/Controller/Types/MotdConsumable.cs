using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// A message of the day of a collective (the controller's host), to show once.
/// </summary>
public class MotdConsumable : IConsumable
{
    public MotdConsumable(string collective, string message) : this(collective, message, false)
    {
    }

    private MotdConsumable(string collective, string message, bool showFullscreen)
    {
        Collective = collective;
        Message = message;
        ShowFullscreen = showFullscreen;
    }

    /// <summary>A message of the day shown full screen (the one received at login).</summary>
    public static MotdConsumable GetFullScreen(string collective, string message) => new(collective, message, true);

    public string Collective { get; }
    public string Message { get; }
    public bool ShowFullscreen { get; }
}
