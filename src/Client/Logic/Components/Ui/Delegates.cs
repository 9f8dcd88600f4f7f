/*
 * Callback signatures for logging out, optionally clearing credentials, and for refreshing the
 * selected profile.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void LogoutDelegate(bool clearCredentials, ErrorMessage errorMessage);

public delegate void RefreshSelectedProfileDelegate();
