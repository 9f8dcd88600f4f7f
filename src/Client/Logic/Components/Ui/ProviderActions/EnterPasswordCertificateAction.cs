/*
 * A user action asking for a certificate password. It carries remedy properties and a factory for
 * signed data.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction : UserAction
{
    public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, string groupId,
        Func<SignedData> createSignedDataFunction) : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
        // The delegate is stored and not called here. Each call of the delegate produces a new
        // SignedData.
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    public Func<SignedData> CreateSignedDataFunction { get; }

    public override string Type => "enterPasswordCertificate";
}
