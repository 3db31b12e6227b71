using System.Globalization;

namespace Remote.Monitoring;

/// <summary>A gentler look at an account's server, on the page that comes up when it logs on, for the people who do not know what a server is.</summary>
public sealed record ServerSummary(
	string Title,
	IReadOnlyList<string> About,
	IReadOnlyList<SummaryCard> Cards,
	IReadOnlyList<SummarySection> Sections)
{
	/// <summary>What one look at a server shows, in ordinary words. Kept apart from the screen, so that it can be written out in full, and tested.</summary>
	/// <param name="facts">What it is, measured once.</param>
	/// <param name="look">What it was measured to be doing.</param>
	/// <param name="services">What it runs, when systemd is there to tell.</param>
	/// <param name="now">Now.</param>
	public static ServerSummary Of(ServerFacts facts, ServerSnapshot look, IReadOnlyList<ServerService>? services, DateTime now)
	{
		// Subtracting the time up from now gives the start: up 3 days at 2024-05-10 12:00 shows
		// since 2024-05-07 12:00.
		var about = new List<string>(2) { PlainWords.About(facts), $"Up for {PlainWords.Duration(look.Up)}, since {(now - look.Up).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}." };
		if (facts.Addresses.Count > 0) about.Add("Its address" + (facts.Addresses.Count == 1 ? "" : "es") + ": " + string.Join(", ", facts.Addresses));

		var cards = new List<SummaryCard>(2)
		{
			new("Processor", PlainWords.Processor(look), double.IsNaN(look.Processor) ? 0 : look.Processor / 100, new[] { PlainWords.Processors(facts), PlainWords.Load(look, facts) }),
			new("Memory", PlainWords.Memory(look), look.Memory > 0 ? (double)look.MemoryUsed / look.Memory : 0, new[] { PlainWords.MemoryLeft(look) })
		};
		foreach (var disk in look.Disks)
			cards.Add(new("Space on " + disk.Mount, PlainWords.Disk(disk), disk.Full, new[] { $"{PlainWords.Percent(disk.Full * 100)} full ({disk.Device}).{(disk.Full >= 0.9 ? " It is nearly full." : "")}" }));
		var network = PlainWords.Network(look);
		if (network is { Length: > 0 })
			cards.Add(new("Network", network, double.NaN, Array.Empty<string>()));

		// Kernel threads are left out of both lists, so only programs a person started or
		// installed are counted.
		var groups = ProgramGroup.Of(look.Processes.Where(process => !process.Kernel));
		// Until a first processor reading exists the value is NaN, so the section says it is still
		// measuring rather than showing every group at zero; the card above shows an empty bar for
		// the same reason.
		var busiest = double.IsNaN(look.Processor)
			? new List<SummaryLine> { new("Measuring...", false) }
			: groups.Where(group => group.Processor >= 0.1).OrderByDescending(group => group.Processor).Take(5)
				.Select(group => new SummaryLine($"{Show(group)}: {PlainWords.Percent(group.Processor)} of the processors, {PlainWords.Size(group.Memory)} of memory", false)).ToList();
		// An empty list means no group reached a tenth of a percent, or there were no programs at
		// all; either way the section gets one line instead of none.
		if (busiest.Count == 0) busiest.Add(new("Nothing is working: the server is idle.", false));
		var biggest = groups.OrderByDescending(group => group.Memory).Take(5).Select(group => new SummaryLine(Show(group) + ": " + PlainWords.Size(group.Memory), false)).ToList();

		var sections = new List<SummarySection>(2) { new("Busiest now", busiest), new("Most memory", biggest) };
		// A server without systemd is told so; one with systemd but no list given gets no services
		// section at all.
		if (!facts.Systemd)
			sections.Add(new("Services", new[] { new SummaryLine("This server has no systemd: its services are not listed here.", false) }));
		else if (services is not null)
		{
			var running = services.Count(service => service.Running);
			var failed = services.Where(service => service.Failed).ToList();
			// Stopped is what is left over: with 40 services, 31 running and 2 failed, it reads
			// "31 running, 7 stopped, 2 failed."
			var lines = new List<SummaryLine>(1) { new SummaryLine($"{running} running, {services.Count - running - failed.Count} stopped{(failed.Count > 0 ? $", {failed.Count} failed" : "")}.", false) };
			// Each failed service gets its own line, the only lines marked true.
			lines.AddRange(failed.Select(service => new SummaryLine(service.Short + " failed" + (service.Since is { } since ? " " + PlainWords.Ago(since) : "") + (service.Description.Length > 0 ? ": " + service.Description : ""), true)));
			sections.Add(new("Services", lines));
		}

		sections.Add(new("Signed in", look.Logins.Count > 0
			? new List<SummaryLine>(look.Logins.Select(login => new SummaryLine(Login(login), false)))
			: new SummaryLine[] { new("Nobody.", false) }));
		return new ServerSummary(facts.Host, about, cards, sections);
	}

	/// <summary>What one login is, in ordinary words.</summary>
	public static string Login(ServerLogin login) => login.User + (login.From.Length > 0 ? " from " + login.From : login.Terminal.StartsWith("tty", StringComparison.Ordinal) ? " at the server itself" : "") + (login.Terminal.Length > 0 ? ", on " + login.Terminal + " since " + login.Since : ", without a terminal (files or commands), since " + login.Since) + (login.Doing.Length > 0 ? ": " + login.Doing : "");

	/// <summary>The whole page in plain text, one line per card and section, on a clipboard or under a reader.</summary>
	public string Text
	{
		get
		{
			var document = new List<string> { Title };
			document.AddRange(About);
			foreach (var card in Cards)
			{
				document.Add("");
				document.Add(card.Title + ": " + card.Value);
				document.AddRange(card.Lines);
			}
			foreach (var section in Sections)
			{
				document.Add("");
				document.Add(section.Title);
				document.AddRange(section.Lines.Select(line => "  " + line.Text));
			}
			// Lines are joined with CR LF whatever the platform, so pasted text breaks the same
			// way everywhere.
			return string.Join("\r\n", document);
		}
	}

	/// <summary>What a group of programs is called here, with the number there are, when there is more than one.</summary>
	internal static string Show(ProgramGroup group) => group.Processes.Count != 1 ? $"{group.Name} ({group.Processes.Count} processes)" : group.Name;
}
