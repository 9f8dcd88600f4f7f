/*
 * Holds the state of a certificate login: the available certificates, the chosen one, the PIN and
 * flags that drive the PIN prompt. The thumbprint setter flags the PIN for cleaning when the
 * choice changes, and a service response submits at once.
 */
using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate> Certificates { get; set; }
    public SecureCertificate SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    /// <summary>
    /// If there is no match or the list is null, SelectedCertificate becomes null. Choosing the
    /// same thumbprint again leaves CleanPin as it was, and nothing here resets it to false.
    /// </summary>
    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        var oldCertificateThumbprint = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        if (oldCertificateThumbprint != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    /// <summary>
    /// Submits without reading anything from the configuration manager.
    /// </summary>
    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        Submit();
    }
}
