/*
 * Display options for an event: fullscreen, a display name that replaces the action's source, and
 * whether the prompt is dismissible.
 */
namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class ConsumableProperties
    {
        public bool ShowFullscreen { get; set; }
        public string DisplayName { get; set; }
        public bool Dismissible { get; set; }
    }
}
