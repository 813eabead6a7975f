namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>Tells the user that a shortcut from <c>source</c> cannot be handled.</summary>
public class UnsupportedShortcutAction(string source) : UserAction("unsupported-shortcut", null, source, null, false)
{
    public override string Type => "unsupportedShortcut";
}
