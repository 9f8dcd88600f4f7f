/*
 * Result of an authentication call, with a password warning only when the controller sent one.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types;

public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}
