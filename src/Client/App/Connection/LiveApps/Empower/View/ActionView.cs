using System.Reflection;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// A pending action as the UI sees it: its id and type, and its plain fields. Entered secrets
/// (passwords, pins, codes) never leave the service.
/// </summary>
public class ActionView
{
    private static readonly HashSet<string> Secrets = ["Password", "Pin", "Otp", "Fido2Pin", "CreateSignedDataFunction"];

    public string Id { get; init; }
    public string Type { get; init; }
    public Dictionary<string, object> Fields { get; init; }

    public static ActionView From(IAction action)
    {
        var userAction = action as IUserAction;
        var typeName = action.GetType().Name;
        return new ActionView
        {
            Id = userAction?.Id,
            Type = userAction?.Type ?? char.ToLowerInvariant(typeName[0]) + typeName.Substring(1),
            Fields = action.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => !Secrets.Contains(p.Name) && p.GetIndexParameters().Length == 0 && IsPlain(p.PropertyType))
                .ToDictionary(p => p.Name, p => Shown(p.GetValue(action))),
        };
    }

    private static bool IsPlain(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime)
               || type == typeof(DateTimeOffset) || type == typeof(ErrorMessage) || type == typeof(List<string>)
               || type == typeof(RemedyProperties) || type == typeof(SecureCertificate) || type == typeof(List<SecureCertificate>);
    }

    /// <summary>
    /// A certificate is shown by its id and subject, never with its cached pin.
    /// </summary>
    private static object Shown(object value) => value switch
    {
        SecureCertificate certificate => new { certificate.Id, certificate.Subject },
        List<SecureCertificate> certificates => certificates.Select(Shown).ToList(),
        _ => value
    };
}
