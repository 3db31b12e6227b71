using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Remote.Database;
using Remote.Files;
using Remote.Monitoring;
using Remote.Scripting;
using Remote.Ssh;
using Remote.Terminal;
using Remote.Vnc;

namespace Remote.App;

/// <summary>Unattended end-to-end check of the front end, with screenshots of the window.</summary>
internal static partial class SmokeTest
{
    private static readonly StringBuilder Log = new();

    /// <summary>The Server panel, end to end: the first look over a server, the summary
    /// read showing just how busy the server is, its programs, services, logs and who
    /// is signed in.</summary>
    private static async Task ServerPanelAsync(MainForm form, SshView view)
    {
        var panel = view.Server;

        // The panel is a half of the bar under the terminal, the one beside the Session
        // log: visible but not in sight until it is asked out, and it asks nothing while
        // it waits in it.
        var inBar = !view.ServerShown && !view.ServerInSight && panel.Looks == 0;
        view.ShowServerFromBar(sight: true);
        await Task.Delay(250);
        var out_ = view.ServerInSight && !view.ServerShown;
        ShotWindow(form, "server-out");
        view.ShowServerFromBar(sight: false);
        var back = !view.ServerInSight;
        view.ShowServer(true);
        await Task.Delay(300);
        Check(inBar && out_ && back && view.ServerShown && !view.FilesShown,
            $"the Server panel is a half of the bar under the terminal, asks nothing while it is in it, "
                + $"comes out of it and goes back, and is pinned open under the terminal "
                + $"(in the bar {inBar}, out {out_}, back {back})");
        if (!await WaitAsync(() => !panel.Loading, 20))
        {
            Fail("the Server panel looks at the server: " + panel.Foot);
            view.ShowServer(false);
            return;
        }
        // Fewer than two looks means the panel stopped after finding no Linux. Only a test server
        // started with --linux goes past this point, and the checks below assume its fixed data
        // (web01, Ubuntu 24.04.1, twelve days up).
        if (panel.Looks < 2)
        {
            Check(panel.SummaryText.Contains("reads what a Linux keeps about itself", StringComparison.Ordinal),
                "a server that is no Linux is said to be none (the test server was not started with --linux): " + panel.SummaryText);
            view.ShowServer(false);
            return;
        }

        var summary = panel.SummaryText;
        Check(summary.StartsWith("web01\r\nUbuntu 24.04.1 LTS, on Linux 6.8.0-45-generic (x86_64), a virtual machine (kvm)\r\nUp for 12 days, 4 hours", StringComparison.Ordinal),
            "the summary says what the server is and how long it is up: " + summary.Split("\r\n")[1]);
        Check(summary.Contains("Processor: ", StringComparison.Ordinal)
                && summary.Contains("% in use\r\n4 processors: Intel(R) Xeon(R)", StringComparison.Ordinal)
                && summary.Contains("it keeps up easily", StringComparison.Ordinal),
            "how busy its processors are, in words");
        Check(summary.Contains("Memory: 3 GB of 7.7 GB in use (38%)", StringComparison.Ordinal)
                && summary.Contains("Space on /: 42 GB free of 77 GB", StringComparison.Ordinal)
                && summary.Contains("Space on /var/backups: 14 GB free of 197 GB", StringComparison.Ordinal)
                && summary.Contains("It is nearly full.", StringComparison.Ordinal),
            "its memory and its drives as Windows says them: " + string.Join(" | ",
                summary.Split("\r\n").Where(l => l.StartsWith("Memory:", StringComparison.Ordinal) || l.StartsWith("Space on", StringComparison.Ordinal))));
        Check(summary.Contains("Busiest now\r\n  php-fpm8.3 (7 processes): ", StringComparison.Ordinal)
                && summary.Contains("Most memory\r\n  mariadbd: 915 MB", StringComparison.Ordinal),
            "its busiest and its largest programs");
        // The failed service can show up after the first look has ended, so this waits up to ten
        // seconds and then reads SummaryText again; the summary captured above may still lack that
        // line.
        Check(await WaitAsync(() => panel.SummaryText.Contains(" ago: Nightly backup to the storage box", StringComparison.Ordinal), 10)
                && panel.SummaryText.Contains(" ago: Nightly backup to the storage box", StringComparison.Ordinal),
            "its services, with the one that failed");
        Check(summary.Contains("Signed in\r\n  alice from 203.0.113.7, on pts/0 since ", StringComparison.Ordinal)
                && summary.Contains("  backup, without a terminal (files or commands), since ", StringComparison.Ordinal),
            "and who is signed in, from where");
        await Task.Delay(200);
        ShotWindow(form, "server-summary");

        // Programs: how many there are, what they are, what they cost — one line per
        // program, the processes within it.
        panel.ShowPage("Programs");
        Check(await WaitAsync(() => panel.Programs.Rows.Count == 6, 15), $"the programs are listed ({panel.Programs.Rows.Count})");
        var programs = panel.Programs.Rows.FirstOrDefault(r => r.Cells[0] == "php-fpm8.3 (7)");
        // Rows[0] and Rows[^1] check the order as well as the content: the busiest program must
        // sort first and the kernel's threads must sort last, so a change to how rows are sorted
        // fails here even when every row is still present.
        Check(programs is { Open: false } && programs.Cells[2] == "www-data and 1 more"
                && programs.Cells[3].EndsWith('%') && programs.Cells[5] == "php8.3-fpm"
                && panel.Programs.Rows[0].Cells[0] == "php-fpm8.3 (7)"
                && panel.Programs.Rows[^1].Cells[0] == "Linux kernel (10)", // the busiest first, the threads last
            "the processes of one program are one line, the busiest first and the kernel's threads last: " + PanelRows());
        panel.OpenProgram("php-fpm8.3");
        // Seven inner rows match the "(7)" in the program's cell. Rows[1] being the master process
        // owned by root shows that the parent process comes first, directly under the program
        // line.
        Check(panel.Programs.Rows.Count(r => r.Inner) == 7
                && panel.Programs.Rows[1] is { Inner: true, Cells: var headCells }
                && headCells[7] == "php-fpm: master process (/etc/php/8.3/fpm/php-fpm.conf)"
                && headCells[2] == "root",
            "opened, a program shows its processes, the one that started the others first");
        panel.Programs.Select("php-fpm8.3");
        await Task.Delay(200);
        ShotWindow(form, "server-programs");

        // The filter: Find narrows the list in place to what has the word.
        panel.Find("nginx");
        // Two rows means the nginx program and tail, which matches through its command (a tail of
        // the nginx log). Find("") afterwards brings back the full list for the Services step.
        Check(panel.Programs.Rows.Count == 2 && PanelRows() == "nginx (5), tail",
            "Find narrows the list to what has the word in its name or its command: " + PanelRows());
        panel.Find("");

        // The services: what runs, and before it the one that failed.
        panel.ShowPage("Services");
        var list = panel.ServiceList;
        Check(await WaitAsync(() => panel.ServiceList.Rows.Count == 20, 15)
                && list.Rows[0].Cells[0] == "backup" && list.Rows[0].Cells[1] == "Failed"
                && list.Rows.All(row => row.Cells[1] != "Stopped"),
            $"the services that run, and before them the one that failed ({list.Rows.Count}: "
                + string.Join(", ", list.Rows.Take(3).Select(row => row.Cells[0] + " " + row.Cells[1])) + ")");
        // StoppedToo changes the rows in place and is checked without waiting: 20 rows become 21,
        // adding apache2 as Stopped and not started with the server. It is turned off again so
        // that later selections see the shorter list.
        panel.StoppedToo = true;
        Check(list.Rows.Count == 21 && list.Rows.Any(row => row.Cells[0] == "apache2" && row.Cells[1] == "Stopped" && row.Cells[2] == "No"),
            "and with them, when asked for, those that are stopped");
        panel.StoppedToo = false;

        // One service: whether it runs, whether it starts with the server, what it uses and for how long.
        Check(list.Select("nginx.service") && list.Selected is { Cells: var c }
                && c[1] == "Running" && c[2] == "Yes" && c[4].EndsWith(" MB", StringComparison.Ordinal)
                && c[5].StartsWith("12 d", StringComparison.Ordinal),
            "a service says whether it runs, whether it starts with the server, what it uses and for how long ("
                + string.Join(" | ", list.Selected?.Cells ?? []) + ")");

        // Its journal, read through sudo like the logs.
        Check(await WaitAsync(() => panel.JournalHead.Contains("0 received", StringComparison.Ordinal), 10),
            "the journal of the one that is selected is under the list, read through sudo (" + panel.JournalHead + ")");

        // Control: a restart asks first and says how it went, and the journal catches
        // the new run by itself.
        Dialogs.HeadlessAnswer = DialogResult.Yes;
        // The count is taken before the call so that exactly one new suppressed dialog can be
        // attributed to this Restart. Without the baseline, dialogs raised earlier in the run
        // would make the check pass or fail by accident.
        var asked = Dialogs.Suppressed.Count;
        await panel.ControlAsync(ServiceAction.Restart);
        Check(Dialogs.Suppressed.Count == asked + 1
                && Dialogs.Suppressed[^1].Contains("Start nginx.service on web01 again?", StringComparison.Ordinal)
                && panel.Foot == "nginx.service was started again, as root through sudo.",
            "Restart asks first, and says how it went: " + panel.Foot);
        Check(await WaitAsync(() => panel.JournalHead.Contains("Stopped nginx.service", StringComparison.Ordinal), 10),
            "it runs since a moment ago, and what its journal got meanwhile came by itself");
        await Task.Delay(200);
        ShotWindow(form, "server-services");

        // A service that will not start, in systemctl's words, and why on the journal.
        list.Select("backup.service");
        await panel.ControlAsync(ServiceAction.Start);
        // The Start fails on the server, so its error text is taken from the last suppressed
        // dialog rather than from Foot. The journal then has to show the database refusal that
        // explains the failure.
        var failed = Dialogs.Suppressed[^1].Contains("Job for backup.service failed because the control process exited with error code.", StringComparison.Ordinal)
            && await WaitAsync(() => panel.JournalHead.Contains("Database refused the connection", StringComparison.Ordinal), 10);
        Check(failed,
            "a service that will not start says so in systemctl's words, and its journal says why");

        // Logs: freed on the server, asked first, and the list is what is left.
        asked = Dialogs.Suppressed.Count;
        await panel.CleanLogsAsync();
        Check(Dialogs.Suppressed.Count == asked + 1
                && Dialogs.Suppressed[^1].Contains("Clean up the logs of web01?", StringComparison.Ordinal)
                && panel.Foot == "Freed 1.1 GB, as root through sudo: the journal keeps its last hour, "
                    + "and 37 old log files were removed. The logs take 134 MB now.",
            "Clean up logs asks first, and says what it freed: " + panel.Foot);
        ShotWindow(form, "server-logs-cleaned");

        // Signed in: who, from where, and what each has in front.
        panel.ShowPage("SignedIn");
        Check(panel.Logins.Rows.Count == 3
                && string.Join(" | ", panel.Logins.Rows[1].Cells.Where((_, i) => i != 3)) == "deploy | 198.51.100.24 | pts/1 | tail -f /var/log/nginx/access.log"
                && panel.Logins.Rows[2].Cells[2] == "none (files or commands)",
            "who is signed in, from where, and what each has in front");
        ShotWindow(form, "server-signed-in");

        // The journal is live only while its page is in sight.
        Check(await WaitAsync(() => panel.JournalHead.Split("\r\n").Length > 11, 5),
            "a journal is followed only while its page is in sight");

        // Going back to Summary before the files step leaves the panel on its first page.
        panel.ShowPage("Summary");

        // The file manager pinned open takes the place under the terminal, and the
        // panel goes back into the bar.
        view.ShowFiles(true);
        // Pinning the file manager open must push the Server panel back into the bar, because only
        // one of them holds the place under the terminal.
        await Task.Delay(250);
        Check(view.FilesShown && !view.ServerShown,
            "the file manager pinned open takes the place under the terminal, "
                + "and the Server panel goes back into the bar");
        view.ShowFiles(false);

        // This is only used in failure messages, to list the first cell of every program row.
        string PanelRows() => string.Join(", ", panel.Programs.Rows.Select(row => row.Cells[0]));
    }
}
