using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles and the session of the selected one.
/// </summary>
public class SessionCollection
{
    public event Action<ISessionLogic> OnSessionChanging;

    public event Action OnStartProfileSwitch;

    /// <summary>
    /// Null while no session is in use.
    /// </summary>
    public ISessionLogic CurrentSessionLogic { get; private set; }

    public IEnumerable<Profile> Profiles { get; private set; } = [];

    public Profile SelectedProfile { get; private set; }
}
