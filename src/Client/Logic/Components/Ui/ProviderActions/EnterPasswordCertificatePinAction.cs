/*
 * A user action asking for a certificate PIN. It keeps remedy properties, a signed-data factory
 * that takes a string, and a writable Pin.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties,
        string groupId, Func<string, SignedData> createSignedDataFunction) : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    public Func<string, SignedData> CreateSignedDataFunction { get; }

    /// <summary>
    /// This is the only writable member of the class, and the stored delegate takes a string
    /// argument.
    /// </summary>
    public string Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
