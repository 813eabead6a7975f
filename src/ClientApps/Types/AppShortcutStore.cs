namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts known to a session's action center; a log package takes it along.
/// </summary>
public class AppShortcutStore
{
}
