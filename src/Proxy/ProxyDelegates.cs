/*
 * Callback signatures for proxy events: a site status change with ip4 and ip6 strings, and
 * per-site control channel messages and errors.
 */
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy;

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, JsonNode message);

public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
