using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace Welradex.Licensing;

/// <summary>
/// Keeps a single-file .NET program up to date from a license server.
///
/// <para>The check runs against <see cref="LicenseClient.TestServer"/> when the
/// program process set one (see that property - tests and development only), and
/// against the live license server otherwise.</para>
///
/// <para>The manifest names the release's version, its address, its SHA-256 and
/// its size:</para>
/// <code>
/// { "version": "1.0.0-preview.330", "url": "https://.../program.exe",
///   "sha256": "...", "size": 69000000 }
/// </code>
///
/// <para>The program is the binary that is running right now, or
/// <see cref="InstallTo"/> when that is set. It always talks to the license
/// server and to nowhere else.</para>
///
/// <para>Everything downloaded is checked - the version is newer, the address is
/// the license server's, and the bytes match the manifest's size and its SHA-256 -
/// and only then is the program put in its place. On Windows a running program
/// cannot be overwritten but it can be renamed, so the old one is moved aside to
/// "program.exe.&lt;timestamp&gt;.old" (or ".old" when that is free) and the new
/// one takes its name; <see cref="CleanUp"/> removes the leftovers once nothing is
/// running them.</para>
/// </summary>
public sealed class SelfUpdater
{
	private readonly string _product;
	private readonly string _edition;
	private readonly string _current;
	private readonly string? _userAgent;
	private readonly string _server;
	private readonly Func<HttpMessageHandler>? _handlerFactory;
	private readonly string? _binaryPath;
	private readonly string? _publicKeyPem;

	/// <summary>
	/// Look for updates of the build of <paramref name="product"/> this copy is,
	/// from the license server named by <see cref="LicenseClient.TestServer"/> on
	/// a test computer and the live license server everywhere else, for this
	/// copy's edition (<see cref="ActivationDetails.ThisEdition"/>). The copy
	/// is "<paramref name="currentVersion"/>".
	/// </summary>
	public SelfUpdater(string product, string currentVersion, string? userAgent)
		: this(
			product,
			ActivationDetails.ThisEdition,
			currentVersion,
			userAgent,
			LicenseClient.TestServer ?? "https://license.example",
			handlerFactory: null,
			binaryPath: null,
			publicKeyPem: null)
	{
	}

	/// <summary>The time a download can stay silent before it counts as stalled. Unlike a whole-download deadline this gives every bounded-size program download a chance to finish, however slow the link.</summary>
	public TimeSpan StallAfter { get; init; } = TimeSpan.FromSeconds(60);

	/// <summary>Full constructor, for tests and company servers. <paramref name="server"/> is the license server base address ("https://license.example.org"), <paramref name="handlerFactory"/> overrides how requests are sent, <paramref name="binaryPath"/> overrides which binary gets replaced, and <paramref name="publicKeyPem"/> is the manifest key for the build's edition, overriding the one compiled into the package.</summary>
	internal SelfUpdater(string product, string edition, string currentVersion, string? userAgent, string server,
		Func<HttpMessageHandler>? handlerFactory, string? binaryPath, string? publicKeyPem)
	{
		_product = product;
		_edition = edition;
		_current = currentVersion;
		_userAgent = userAgent;
		// Trimmed so appended paths carry a single slash and address comparisons see the same
		// base.
		_server = server.TrimEnd('/');
		_handlerFactory = handlerFactory;
		_binaryPath = binaryPath;
		_publicKeyPem = publicKeyPem;
	}

	/// <summary>The binary this update replaces: <see cref="InstallTo"/>, else the running process's path.</summary>
	public string BinaryPath => _binaryPath ?? InstallTo ?? Environment.ProcessPath
		?? throw new InvalidOperationException("this process has no binary to replace");

	/// <summary>The binary to replace instead of the running one, when set.</summary>
	public string? InstallTo { get; init; }

	/// <summary>Where this copy will look for a new release.</summary>
	public string ManifestUrl => _server + Release.ManifestPath(_product, _edition);

	/// <summary>Where the earlier builds are published, for a license whose updating has ended.</summary>
	public string HistoryUrl => _server + Release.HistoryPath(_product, _edition);

	/// <summary>Until when the copy's license reaches: <see cref="UpdateAsync"/> takes only a build made before it, and <see cref="CheckAsync"/> names the newest build that reaches it. Without one every newer release is taken.</summary>
	public DateTimeOffset? UpdatesUntil { get; init; }

	/// <summary>The key the copy's update requests are sent with; without one no update is asked for.</summary>
	public string? DownloadKey { get; init; }

	/// <summary>What a copy without a valid key is told to do, in the messages about it.</summary>
	public string? WithoutKey { get; init; }

	/// <summary>Whether the copy has a key to download an update by.</summary>
	public bool HasKey => !string.IsNullOrWhiteSpace(DownloadKey);

	/// <summary>What the update is when the copy has no key to ask for it by; no manifest.</summary>
	public UpdateResult NoKey => new(available: false, installed: false, failed: true, _current, manifest: null,
		"this copy has no license to ask for updates with: updates come with the license of "
		+ _product + " - " + (WithoutKey ?? "activate it first"), published: null);

	/// <summary>Ask the license server for its manifest.</summary>
	public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken = default)
	{
		if (!HasKey)
		{
			return NoKey;
		}
		string json;
		try
		{
			using HttpClient http = Http();
			using HttpResponseMessage response = await http.GetAsync(ManifestUrl, cancellationToken).ConfigureAwait(false);
			// A 404 means no build of this edition is published yet, reported apart from an
			// unreachable server.
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return new UpdateResult(available: false, installed: false, failed: true, _current, null,
					$"{_server} publishes no {_edition} build of {_product} yet", null);
			}
			if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
			{
				return new UpdateResult(available: false, installed: false, failed: true, _current, null,
					await RefusalAsync(response, cancellationToken).ConfigureAwait(false), null);
			}
			// Any other non-success status throws and is reported as an unreachable server below.
			response.EnsureSuccessStatusCode();
			json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new UpdateResult(available: false, installed: false, failed: true, _current, null,
				_server + " could not be reached: " + NetworkFailure.Why(ex, _server), null);
		}
		if (!Release.TryRead(json, _product, _edition, out ReleaseManifest manifest, out string error, _publicKeyPem))
		{
			return new UpdateResult(available: false, installed: false, failed: true, _current, null, error, null);
		}
		if (!Release.IsNewer(_current, manifest.Version))
		{
			return new UpdateResult(available: false, installed: false, failed: false, _current, manifest,
				"this is the current version (" + _current + "); the server offers " + manifest.Version, null);
		}
		if (Release.Covers(manifest.Version, UpdatesUntil))
		{
			return new UpdateResult(available: true, installed: false, failed: false, _current, manifest,
				$"version {manifest.Version} is available (this is {_current})", null);
		}
		string ended = $"the updates of this license ended on {UpdatesUntil:yyyy-MM-dd}";
		ReleaseManifest? covered = await CoveredAsync(cancellationToken).ConfigureAwait(false);
		// With no covered build in the history, or none newer than this copy, the copy is reported
		// as the newest its license runs; either way the newest release is kept as the last
		// argument.
		return covered is null || !Release.IsNewer(_current, covered.Version)
			? new UpdateResult(available: false, installed: false, failed: false, _current, manifest,
				$"this is the newest version this license runs ({_current}): {ended}. Version {manifest.Version} is out; it takes software assurance for the license, from the license portal", manifest)
			: new UpdateResult(available: true, installed: false, failed: false, _current, covered,
				$"version {covered.Version} is available (this is {_current}): the newest this license runs - {ended}, and version {manifest.Version} was made after", manifest);
	}

	/// <summary>The newest build in the server's history that the license still covers. Null when the server publishes none for this edition or cannot be reached.</summary>
	private async Task<ReleaseManifest?> CoveredAsync(CancellationToken cancellationToken)
	{
		try
		{
			using HttpClient http = Http();
			using HttpResponseMessage response = await http.GetAsync(HistoryUrl, cancellationToken).ConfigureAwait(false);
			// Any failure of the history request gives null, which CheckAsync treats as "nothing
			// newer is covered" rather than as an error.
			if (!response.IsSuccessStatusCode)
			{
				return null;
			}
			string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			return Release.TryReadHistory(json, _product, _edition, out IReadOnlyList<ReleaseManifest> builds,
				out _, _publicKeyPem)
				? builds.LastOrDefault(build => Release.Covers(build.Version, UpdatesUntil)) : null;
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return null;
		}
	}

	/// <inheritdoc cref="UpdateAsync(IProgress{DownloadProgress}?, CancellationToken)" />
	public Task<UpdateResult> UpdateAsync(CancellationToken cancellationToken = default) =>
		UpdateAsync(progress: null, cancellationToken);

	/// <summary>Update while showing the download's progress in the console.</summary>
	public async Task<UpdateResult> UpdateInTerminalAsync(string? program, CancellationToken cancellationToken = default)
	{
		using ConsoleDownload download = new(program);
		return await UpdateAsync(download, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Download, check, and install a newer version. <paramref name="progress"/> is reported the download's progress whenever its percentage changes or a second has passed, and always before the download starts and once it is in.</summary>
	public async Task<UpdateResult> UpdateAsync(IProgress<DownloadProgress>? progress,
		CancellationToken cancellationToken = default)
	{
		UpdateResult check = await CheckAsync(cancellationToken).ConfigureAwait(false);
		ReleaseManifest manifest;
		if (Provenance.IsForeign || !check.Available || check.Manifest is not { } wanted)
		{
			return check;
		}
		manifest = wanted;
		if (!Release.IsOnServer(manifest.Url, _server))
		{
			return Fail("the manifest points at " + manifest.Url + ", which is not on " + _server, check);
		}
		byte[] binary;
		try
		{
			using HttpClient http = Http();
			using HttpResponseMessage response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
			{
				return Fail(await RefusalAsync(response, cancellationToken).ConfigureAwait(false), check);
			}
			// After redirects the request message carries the last address actually fetched, so
			// this catches a download sent on to another host even though the manifest's address
			// passed.
			if (response.RequestMessage?.RequestUri is { } actual && !Release.IsOnServer(actual.AbsoluteUri, _server))
			{
				return Fail("the download was sent on to " + actual.GetLeftPart(UriPartial.Authority)
					+ ", which is not " + _server, check);
			}
			response.EnsureSuccessStatusCode();
			// A declared length that disagrees is rejected before any byte is read; with no
			// Content-Length header the check falls to the read and the length test below.
			if (response.Content.Headers.ContentLength is { } announced && announced != manifest.Size)
			{
				return Fail($"the download is {announced} bytes, not the {manifest.Size} the manifest says", check);
			}
			if (await ReadAsync(response, manifest.Version, manifest.Size, StallAfter, progress, cancellationToken)
				is not { } complete)
			{
				return Fail($"the download is longer than the {manifest.Size} bytes the manifest says", check);
			}
			binary = complete;
		}
		catch (TimeoutException ex)
		{
			return Fail(manifest.Url + " could not be downloaded: " + ex.Message, check);
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
		{
			return Fail(manifest.Url + " could not be downloaded: " + NetworkFailure.Why(ex, manifest.Url), check);
		}
		if (binary.Length != manifest.Size)
		{
			return Fail($"the download is {binary.Length} bytes, not the {manifest.Size} the manifest says", check);
		}
		// Size and SHA-256 must both match before Replace runs; nothing on disk changes until
		// then.
		if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(binary), Convert.FromHexString(manifest.Sha256)))
		{
			return Fail("the download does not match the checksum in the manifest", check);
		}
		Replace(binary);
		// The result keeps the check's manifest and published release and only marks it installed.
		return check with { Installed = true, Message = "updated from " + _current + " to " + manifest.Version };
	}

	/// <summary>Read the body into memory, giving up with a <see cref="TimeoutException"/> once nothing has come in for <paramref name="stallAfter"/> - and the download stopped - rather than hanging without a sign. Null when the body is longer than the <paramref name="size"/> the manifest promises. Progress is reported whenever the percentage changes or a second has passed.</summary>
	internal static async Task<byte[]?> ReadAsync(HttpResponseMessage response, string version, long size, TimeSpan stallAfter, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
	{
		byte[] buffer = new byte[size];
		int received = 0, told = -1;
		long toldAt = 0;

		void Report(bool always)
		{
			DownloadProgress reached = new(version, received, size);
			// Reports only when the whole percentage changes or at least 1000 ms have passed, so a
			// fast download does not flood the console; "always" forces the first and the final
			// report.
			if (progress is not null && (always || reached.Percent != told || Environment.TickCount64 - toldAt >= 1000))
			{
				told = reached.Percent;
				toldAt = Environment.TickCount64;
				progress.Report(reached);
			}
		}
		Report(always: true);
		using CancellationTokenSource ends = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		ends.CancelAfter(stallAfter);
		try
		{
			using Stream body = await response.Content.ReadAsStreamAsync(ends.Token).ConfigureAwait(false);
			while (true)
			{
				// With the buffer full, one more byte is read to tell a body of exactly the
				// manifest's size from a longer one; a longer body gives null and is never
				// installed.
				if (received >= buffer.Length)
				{
					byte[] scratch = new byte[1];
					return await body.ReadAsync(scratch, ends.Token).ConfigureAwait(false) == 0
						? (received == buffer.Length ? buffer : buffer[..received]) : null;
				}
				int read = await body.ReadAsync(buffer.AsMemory(received), ends.Token).ConfigureAwait(false);
				if (read == 0)
				{
					// A body that ends early is returned trimmed, and the length check in
					// UpdateAsync rejects it.
					return received == buffer.Length ? buffer : buffer[..received];
				}
				received += read;
				// The stall timer restarts after every chunk, so it measures silence rather than
				// total time: a slow link that keeps delivering is never cut off.
				ends.CancelAfter(stallAfter);
				Report(received == buffer.Length);
			}
		}
		catch (Exception ex) when (ends.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException(
				$"nothing came in for {stallAfter.TotalSeconds:0} seconds, with {DownloadProgress.Size(received)} of {DownloadProgress.Size(size)} in", ex);
		}
		catch (IOException ex)
		{
			// A broken connection mid-body surfaces as IOException; rewrapping it lets
			// UpdateAsync's network handler report it like any other transfer failure.
			throw new HttpRequestException(ex.Message, ex);
		}
	}

	/// <summary>Delete the ".exe.&lt;timestamp&gt;.old"/".exe.old" copies Windows's rename trick left behind, when they can go. <paramref name="binaryPath"/> is the replaced binary's path, the running program's unless given.</summary>
	public static void CleanUp(string? binaryPath = null)
	{
		string? path = binaryPath ?? Environment.ProcessPath;
		// Only Windows leaves copies behind; a path with no directory part is left alone.
		if (!OperatingSystem.IsWindows() || path is null || Path.GetDirectoryName(path) is not { Length: > 0 } directory)
		{
			return;
		}
		// The pattern "*old" matches both "name.old" and "name.<timestamp>.old".
		foreach (string leftover in Directory.EnumerateFiles(directory, Path.GetFileName(path) + ".*old"))
		{
			try
			{
				File.Delete(leftover);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// Still running, or not ours to delete: leave it.
			}
		}
	}

	/// <summary>Put the downloaded binary in place of the running one.</summary>
	private void Replace(byte[] binary)
	{
		string current = BinaryPath, staged = current + ".new";
		FileStreamOptions options = new() { Mode = FileMode.Create, Access = FileAccess.Write };
		if (!OperatingSystem.IsWindows())
		{
			options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
				| UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
		}
		// The staged file is fully written and closed before any rename, so the program's name
		// only ever points at a whole binary.
		using (FileStream staging = File.Open(staged, options))
		{
			staging.Write(binary);
		}
		if (!OperatingSystem.IsWindows())
		{
			// On Unix the rename replaces the directory entry while the running process keeps its
			// open file, so no old copy is left and CleanUp has nothing to do there.
			File.Move(staged, current, overwrite: true);
			return;
		}
		string aside = AsidePath(current);
		// Windows will not overwrite a running binary but will rename it, so the old one moves
		// aside first.
		File.Move(current, aside);
		try
		{
			File.Move(staged, current);
		}
		catch
		{
			// If the new binary cannot take the name, the old one is put back so the program is
			// never left missing, and the error still propagates.
			File.Move(aside, current);
			throw;
		}
	}

	/// <summary>Where to put the old binary aside to: "this.exe.old" when nothing is in the way, otherwise "this.exe.&lt;timestamp&gt;.old".</summary>
	private static string AsidePath(string path)
	{
		string primary = path + ".old";
		try
		{
			// Deleting a previous ".old" fails while an older copy is still running; the
			// timestamped name is the fallback, unique to the second.
			File.Delete(primary);
			return primary;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return $"{path}.{DateTime.UtcNow:yyyyMMddHHmmss}.old";
		}
	}

	private HttpClient Http()
	{
		// Every answer comes fresh from the server, not from a cache.
		HttpClient http = new(_handlerFactory is null ? NetworkFailure.Handler() : _handlerFactory(), disposeHandler: true)
		{
			Timeout = TimeSpan.FromMinutes(10),
			MaxResponseContentBufferSize = 268_435_456
		};
		http.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);
		// no-cache asks every intermediary for a fresh manifest, so a cached one cannot hide a
		// newer release.
		http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
		if (HasKey)
		{
			// The key is trimmed so surrounding whitespace from its source does not make the
			// server refuse it.
			http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Download", DownloadKey!.Trim());
		}
		return http;
	}

	/// <summary>The reason for a refused download key: the answer's error "message" where it has one, else a sentence assuming the license has ended - which is what refuses a key that once worked.</summary>
	private async Task<string> RefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		string said = "";
		try
		{
			string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			using JsonDocument document = JsonDocument.Parse(json);
			if (document.RootElement is { ValueKind: JsonValueKind.Object } root
				&& root.TryGetProperty("error", out JsonElement error)
				&& error.ValueKind == JsonValueKind.Object
				&& error.TryGetProperty("message", out JsonElement message))
			{
				said = message.GetString() ?? "";
			}
		}
		catch (Exception ex) when (ex is JsonException or HttpRequestException or InvalidOperationException)
		{
			// Not the server's own word: the sentence below covers it.
		}
		// An empty or missing message falls back to the sentence that assumes the license has
		// ended.
		return said.Length > 0 ? _server + " refused: " + said
			: $"{_server} refused the download key ({(int)response.StatusCode}): the license of {_product} has ended, or this copy's key is no longer the account's - {WithoutKey ?? "activate it again"}";
	}

	/// <summary>
	/// Keeps the check's manifest and published fields but clears Available, so a failed install
	/// never reads as an offer.
	/// </summary>
	private static UpdateResult Fail(string why, UpdateResult check) =>
		check with { Available = false, Failed = true, Message = why + " - nothing was replaced" };
}
