/*
 * Whether a profile switch is under way or has finished.
 */
namespace Shared.Client.Logic.Components.Profiles;

public enum ProfileSwitching
{
    Switching,
    Done,
}
