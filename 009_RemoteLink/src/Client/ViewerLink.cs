using Remote.Link.Identity;
using Remote.Link.Transport;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Remote.Link.Client;

/// <summary>
/// The viewer's signed-in connection to its Gateway. Sign-in is the HTTPS
/// API; everything afterwards rides one socket, kept open for presence.
/// Hosts are opened by account or by run code, and every session checks
/// that the host on the relay has the key the Gateway named.
/// </summary>
public sealed class ViewerLink : IAsyncDisposable
{
	private readonly ControlConnection _control;
	private readonly GatewayAddress _gateway;
	private readonly CertificatePolicy _policy;
	private readonly LinkKey _identity;
	private readonly Task _loop;
	private readonly CancellationTokenSource _closing = new();

	/// <summary>Reports a host arriving or leaving the account's presence.</summary>
	public event Action<string, bool>? Presence;

	public string Account { get; }
	public string Name { get; }
	public string Role { get; }
	public string GatewayName { get; }
	public bool IsOpen => _control.IsOpen;

	private ViewerLink(ControlConnection control, GatewayAddress gateway,
		CertificatePolicy policy, LinkKey identity, JsonElement welcome)
	{
		_control = control;
		_gateway = gateway;
		_policy = policy;
		_identity = identity;
		Account = ControlConnection.Text(welcome, "account") ?? "";
		Name = ControlConnection.Text(welcome, "name") ?? Account;
		Role = ControlConnection.Text(welcome, "role") ?? "";
		// The welcome's gateway object is optional; without it the name stays empty rather than
		// failing construction.
		GatewayName = welcome.TryGetProperty("gateway", out var gw)
			? ControlConnection.Text(gw, "name") ?? ""
			: "";

		// Presence and other unsolicited notices while the app is open.
		_loop = _control.RunAsync(message =>
		{
			if (ControlConnection.Text(message, "type") == "presence")
			{
				var host = ControlConnection.Text(message, "host");
				if (host is not null)
				{
					// Only a JSON true counts as online; a missing, false or non-boolean value
					// reports the host as offline.
					Presence?.Invoke(host, message.TryGetProperty("online", out var o)
						&& o.ValueKind == JsonValueKind.True);
				}
			}
			return Task.CompletedTask;
		}, _closing.Token);
	}

	/// <summary>
	/// Signs in with an account and connects on its behalf.
	/// </summary>
	public static async Task<GatewaySignIn> SignInAsync(
		GatewayAddress gateway, CertificatePolicy policy,
		string user, string password, string? otp, string client,
		CancellationToken cancel)
	{
		// The handler and client are disposed when sign-in returns, so no connection outlives this
		// one request.
		using var handler = new SocketsHttpHandler
		{
			SslOptions = new System.Net.Security.SslClientAuthenticationOptions
			{
				RemoteCertificateValidationCallback = policy.Callback(null)
			}
		};
		using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
		http.DefaultRequestHeaders.UserAgent.ParseAdd("Remote-Link/1");
		using var body = new StringContent(JsonSerializer.Serialize(
			new { user, password, totp = otp, client }), System.Text.Encoding.UTF8, "application/json");
		using var response = await http.PostAsync(gateway.Http("api/v1/signin"), body, cancel);
		using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
		// Ok is relied on to turn an error reply into an exception; the token and username are
		// then assumed present.
		var ok = ControlConnection.Ok(doc.RootElement);
		var account = ok.GetProperty("account");
		return new GatewaySignIn(
			ControlConnection.Text(ok, "token")!,
			ControlConnection.Text(account, "username")!,
			ControlConnection.Text(account, "name") ?? "",
			ControlConnection.Text(account, "role") ?? "");
	}

	/// <summary>
	/// Opens the viewer leg of the link with a session token and waits for
	/// the Gateway's welcome.
	/// </summary>
	public static async Task<ViewerLink> ConnectAsync(GatewayAddress gateway,
		CertificatePolicy policy, string token, LinkKey identity, CancellationToken cancel)
	{
		var socket = await LinkConnector.OpenAsync(gateway.Socket("link/viewer"), policy, cancel);
		// From here the socket belongs to the control connection, so the catch below disposes it
		// on any failure.
		var control = new ControlConnection(socket);
		try
		{
			await control.SendAsync(new JsonObject
			{
				["type"] = "auth",
				["token"] = token,
				["key"] = identity.PublicKeyBase64,
				["version"] = 1
			}, cancel);
			var welcome = await control.ReadAsync(cancel) ?? throw new LinkRemoteException(
				"closed", "The Gateway closed the connection.");
			// A non-welcome reply is first passed to Ok so a Gateway error surfaces with its own
			// code before the generic one.
			if (ControlConnection.Text(welcome, "type") != "welcome")
			{
				ControlConnection.Ok(welcome);
				throw new LinkProtocolException("unexpected", "The Gateway did not welcome this viewer.");
			}
			return new ViewerLink(control, gateway, policy, identity, welcome);
		}
		catch
		{
			await control.DisposeAsync();
			throw;
		}
	}

	/// <summary>The account's hosts with this viewer's rights in each.</summary>
	public async Task<IReadOnlyList<GatewayHost>> HostsAsync(CancellationToken cancel = default)
	{
		var ok = await _control.RequestAsync(
			new JsonObject { ["type"] = "hosts" }, TimeSpan.FromSeconds(30), cancel);
		// A host without a rights array gets an empty list rather than failing the whole listing.
		return ok.GetProperty("hosts").EnumerateArray().Select(h => new GatewayHost(
			ControlConnection.Text(h, "id")!,
			ControlConnection.Text(h, "name") ?? "",
			ControlConnection.Text(h, "group"),
			h.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True,
			ControlConnection.Text(h, "os"),
			ControlConnection.Text(h, "user"),
			ControlConnection.Text(h, "key") ?? "",
			h.TryGetProperty("rights", out var r)
				? r.EnumerateArray().Select(e => e.GetString()!).ToArray()
				: Array.Empty<string>(),
			h.TryGetProperty("unattended", out var u) && u.ValueKind == JsonValueKind.True)).ToList();
	}

	/// <summary>
	/// Opens a session - by host id or by run code - and returns what is
	/// needed to join its relay.
	/// </summary>
	public async Task<OpenedSession> OpenAsync(string? hostId, string? code, string mode,
		CancellationToken cancel = default)
	{
		// Host and code are both optional and both may be sent; the Gateway decides which applies.
		var request = new JsonObject { ["type"] = "open", ["mode"] = mode };
		if (hostId is not null)
		{
			request["host"] = hostId;
		}

		if (code is not null)
		{
			request["code"] = code;
		}

		// Opening waits up to 90 seconds, three times the host listing, presumably for the host
		// side to answer.
		var ok = await _control.RequestAsync(request, TimeSpan.FromSeconds(90), cancel);
		var host = ok.GetProperty("host");
		return new OpenedSession(
			ControlConnection.Text(ok, "session")!,
			ControlConnection.Text(ok, "relay")!,
			ControlConnection.Text(host, "id")!,
			ControlConnection.Text(host, "name") ?? "",
			Convert.FromBase64String(ControlConnection.Text(host, "key")!),
			ControlConnection.Text(ok, "ticket")!,
			ControlConnection.Text(ok, "signature")!);
	}

	/// <summary>
	/// Opens the viewer leg of the session's relay and performs the host
	/// handshake, checking that the host actually on it is the one the
	/// Gateway opened to; <paramref name="checkHost"/> may then also check it.
	/// </summary>
	public async Task<ViewerSession> ConnectAsync(OpenedSession opened,
		Action<LinkKey> checkHost, CancellationToken cancel)
	{
		// Session and relay secret are escaped because they travel in the query string.
		var socket = await LinkConnector.OpenAsync(
			_gateway.Socket($"link/relay?session={Uri.EscapeDataString(opened.Session)}&key={Uri.EscapeDataString(opened.RelaySecret)}&side=viewer"),
			_policy, cancel);
		var transport = new WebSocketRecordTransport(socket);
		return await ViewerSession.StartAsync(transport, _identity, key =>
		{
			// The Gateway-named key is checked first, so checkHost only ever sees a host that
			// already matched it.
			if (!opened.HostKey.AsSpan().SequenceEqual(key.PublicKey))
			{
				throw new LinkProtocolException("wrong_host",
					"The host on the relay is not the one the Gateway named.");
			}
			checkHost?.Invoke(key);
		}, new JsonObject
		{
			["method"] = "ticket",
			["ticket"] = opened.Ticket,
			["signature"] = opened.Signature
		}, cancel);
	}

	public async ValueTask DisposeAsync()
	{
		// Cancel before disposing so the loop sees cancellation rather than only a dead socket.
		_closing.Cancel();
		await _control.DisposeAsync();
		try
		{
			await _loop;
		}
		catch (Exception e) when
			(e is OperationCanceledException or System.Net.WebSockets.WebSocketException
				or LinkProtocolException or IOException)
		{
		}
	}
}
