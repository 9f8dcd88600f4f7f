/*
 * Drives the certificate login screen through the base handler's input loop. DefaultActionData
 * rebuilds the certificate list from disk. HandleInputAsync either shows the screen again or signs
 * with the selected certificate and hands over to the base login. A PKCS#12 file that fails to
 * open is treated as a PIN problem and brings back the PIN prompt. A successful signing writes the
 * certificate and signature onto the shared provider and remembers the certificate for
 * SignWithCertificate.
 */
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Login with a user certificate. The certificates are the PKCS#12 files of the certificate
    /// folder, each protected by its PIN (none for a file without a password). The login signs the
    /// current time and the controller's host with the chosen certificate.
    /// </summary>
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly CertificateProvider _provider;
        private readonly string _certificateFolder;
        /// <summary>
        /// Maps a certificate id, the file name without .p12, to its full path. LoadCertificates
        /// fills it and Sign reads it, so signing needs a load to have run first.
        /// </summary>
        private readonly Dictionary<string, string> _files = new();
        /// <summary>
        /// The certificate of the last attempt that got past signing; null until then.
        /// </summary>
        private SecureCertificate _signedIn;

        public ConnectCertificateLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings, string certificateFolder)
            : base(actionCenter, controllerLoginApi, loginData, appSettings, DisplayMessages.CertificateFailed)
        {
            _provider = (CertificateProvider)loginData.IdentityProvider;
            _certificateFolder = certificateFolder;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) => false;

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            action.UsePinCaching = AppSettings.PinCaching;
            // The selection is kept by id because the list is rebuilt; if its file has gone, the
            // selection becomes null.
            var selected = action.SelectedCertificate?.Id;
            action.Certificates = LoadCertificates(action.Certificates ?? new List<SecureCertificate>());
            action.SelectedCertificate = action.Certificates.Find(certificate => certificate.Id == selected);
        }

        protected override async Task HandleInputAsync(CertificateLoginAction action)
        {
            // A refresh, a cancelled PIN prompt or a missing selection reloads the screen from
            // disk and asks again without trying a login.
            if (action.Refresh || action.CancelPinUi || action.SelectedCertificate == null)
            {
                action.Refresh = false;
                action.CancelPinUi = false;
                action.ShowPinUi = false;
                DefaultActionData(action);
                RequestNewInput(action);
                return;
            }

            var certificate = action.SelectedCertificate;
            // A PIN typed now wins over the cached one; with neither, the file is opened without a
            // password.
            var pin = action.Pin ?? certificate.CachedPin;
            try
            {
                if (_provider.SecureCertificate?.Id != certificate.Id)
                {
                    // Another certificate: its user is not known until the controller names it.
                    _provider.Username = null;
                }
                _provider.SecureCertificate = certificate;
                _provider.SignedData = Sign(certificate, pin == null ? null : new NetworkCredential("", pin).Password);
            }
            catch (CryptographicException)
            {
                // The file is protected and the PIN is missing or wrong: ask for it.
                action.ErrorMessage = pin == null ? null : new ErrorMessage(DisplayMessages.CertificateFailed);
                // A wrong PIN shows an error and a missing one shows only the prompt; the cached
                // PIN is removed so a stale value is not tried again.
                certificate.RemoveCertificatePin();
                action.Pin = null;
                action.ShowPinUi = true;
                RequestNewInput(action);
                return;
            }

            // Only a PIN typed this time is cached, and as a copy, because the action's own PIN is
            // cleared just below.
            if (action.UsePinCaching && action.Pin != null)
            {
                certificate.CachedPin = action.Pin.Copy();
            }
            action.ShowPinUi = false;
            action.CleanPin = true;
            action.Pin = null;

            // Set before the login: a login that goes on with an on-boarding code signs with it as well.
            _signedIn = certificate;
            await LoginAndFinishAsync(() => { }, e => ShowError(action, e));
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            action.SetCancelPin();
            action.ShowPinUi = false;
            RequestNewInput(action);
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }

        private void ShowError(CertificateLoginAction action, ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            RequestNewInput(action);
        }

        /// <summary>
        /// A new signature with the certificate of the login, with the given PIN or the cached one;
        /// CryptographicException when the PIN is needed.
        /// </summary>
        public SignedData SignWithCertificate(string pin)
        {
            // When no login has happened yet, the same exception type is thrown, so callers handle
            // both cases with one catch.
            return Sign(_signedIn ?? throw new CryptographicException("No certificate login."),
                pin ?? (_signedIn.CachedPin == null ? null : new NetworkCredential("", _signedIn.CachedPin).Password));
        }

        private List<SecureCertificate> LoadCertificates(List<SecureCertificate> known)
        {
            // The map is rebuilt along with the list, so a removed file disappears from both; a
            // missing folder gives an empty list.
            _files.Clear();
            var certificates = new List<SecureCertificate>();
            if (!Directory.Exists(_certificateFolder))
            {
                return certificates;
            }

            // Only .p12 files are listed, and the file name without its extension is used for both
            // constructor arguments of a new certificate.
            foreach (var file in Directory.GetFiles(_certificateFolder, "*.p12"))
            {
                var id = Path.GetFileNameWithoutExtension(file);
                _files[id] = file;
                // A certificate already listed keeps its cached PIN.
                certificates.Add(known.Find(certificate => certificate.Id == id) ?? new SecureCertificate(id, id));
            }

            return certificates;
        }

        private SignedData Sign(SecureCertificate certificate, string pin)
        {
            // The file is loaded again on each signing, so a changed file takes effect at once; a
            // wrong or missing PIN throws CryptographicException here.
            using var userCertificate = X509CertificateLoader.LoadPkcs12FromFile(_files[certificate.Id], pin);
            // Unix seconds and the controller host joined by a bar, for example "1000|ctl" for
            // Unix time 1000 and host ctl.
            var data = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}|{LoginData.ControllerUrl.Url.Host}";
            var bytes = Encoding.UTF8.GetBytes(data);
            using var rsa = userCertificate.GetRSAPrivateKey();
            // An RSA key is tried first, and the ECDSA key is looked up only when there is none;
            // with neither private key, the login fails with the certificate error message.
            using var ecdsa = rsa == null ? userCertificate.GetECDsaPrivateKey() : null;
            // Both algorithms hash with SHA-256, and RSA uses PKCS#1 v1.5 padding; the signature
            // goes out as Base64 with the certificate's public part as PEM.
            var signature = rsa?.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ??
                            ecdsa?.SignData(bytes, HashAlgorithmName.SHA256) ??
                            throw new ErrorMessageException(DisplayMessages.CertificateFailed);
            return new SignedData
            {
                Data = data, Signature = Convert.ToBase64String(signature), Certificate = userCertificate.ExportCertificatePem()
            };
        }
    }
}
