using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// Starts installing a downloaded update; false with the error when it cannot start.
/// </summary>
public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
