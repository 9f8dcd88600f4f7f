using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs the browser part of an external sign-in. The sign-in link goes to the UI (which opens it
/// in a browser); the identity provider sends the browser back to a loopback address that this
/// handler listens on, and the result found there is handed to the provider.
/// </summary>
public abstract class ProviderHandler
{
    private const string ClosePage =
        "<html><body>Sign-in finished. You can close this window.</body></html>";

    private readonly IActionCenter _actionCenter;
    private HttpListener _listener;

    protected ProviderHandler(IActionCenter actionCenter)
    {
        _actionCenter = actionCenter;
    }

    /// <summary>The loopback address the identity provider returns to, while a sign-in is open.</summary>
    protected string RedirectUri { get; private set; }

    /// <summary>
    /// Returns true when the token was renewed without the user, false when a browser sign-in is
    /// open; onBrowserClose is called once the browser came back.
    /// </summary>
    public abstract bool RenewToken(Guid? thread, bool switchUser = false, bool useThreadMessageLoop = false,
        Action onBrowserClose = null);

    public virtual void CleanUp()
    {
        _listener?.Close();
        _listener = null;
        RedirectUri = null;
    }

    /// <summary>
    /// Opens a loopback listener, sends the link built for it to the UI and, when the browser
    /// comes back, hands its query to handleResult before calling onBrowserClose.
    /// </summary>
    protected void StartBrowserSignIn(Func<string> createLink, Guid? liveAppInstance,
        Func<NameValueCollection, Task> handleResult, Action onBrowserClose)
    {
        CleanUp();
        var listener = new HttpListener();
        RedirectUri = $"http://127.0.0.1:{FreeLoopbackPort()}/{Guid.NewGuid():N}/";
        listener.Prefixes.Add(RedirectUri);
        listener.Start();
        _listener = listener;
        _ = WaitForBrowserAsync(listener, handleResult, onBrowserClose);
        SendLink(createLink(), liveAppInstance);
    }

    protected void SendLink(string link, Guid? liveAppInstance)
    {
        Log.Info("Opening external sign-in.");
        _actionCenter.SendSamlLink(link, liveAppInstance);
    }

    private static async Task WaitForBrowserAsync(HttpListener listener,
        Func<NameValueCollection, Task> handleResult, Action onBrowserClose)
    {
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
        {
            // Closed by CleanUp: the sign-in was cancelled.
            return;
        }

        try
        {
            await handleResult(HttpUtility.ParseQueryString(context.Request.Url?.Query ?? ""));
        }
        catch (Exception e)
        {
            Log.Warn($"External sign-in result could not be used: '{e.Message}'");
        }

        var page = Encoding.UTF8.GetBytes(ClosePage);
        context.Response.ContentType = "text/html";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();
        onBrowserClose?.Invoke();
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
