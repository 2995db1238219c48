namespace ZALNELIO.Cli;

using System.Text;
using System.Text.Json;
using FwUpdate;
using Spectre.Console;

/// <summary>Reads the device's stored log, to the screen, a file, or both.</summary>
/// <remarks>
/// A command channel reads over <see cref="Hk5CommandChannel" />, a dongle over <see cref="DongleLogChannel" />;
/// the paging around them is <see cref="DeviceLogReader" />'s, so both read the same way and stop at the same place.
/// </remarks>
internal static class LogCommand {
	/// <summary><c>null</c> is everything still held - the device's whole <c>LOG_SIZE</c> budget.</summary>
	private static readonly int?[] MenuChoices = [null, 100];

	/// <summary>The destinations a menu offers, in the order shown.</summary>
	private static readonly Destination[] DestinationChoices = [Destination.Screen, Destination.File, Destination.ScreenAndFile];

	public static async Task<ExitCode> RunAsync(
		UsbDeviceInfo device,
		CommandLine cli,
		Interaction interaction,
		bool fromMenu,
		DeviceResolver resolver,
		CancellationToken cancellationToken) {
		// --follow reads the live port rather than the stored log, and owns its own port, Esc and
		// output (LiveLogCommand).
		if (cli.Follow) {
			// Returns before the variant and command-port checks, so a follow needs only a log
			// port, not a command port.
			return await LiveLogCommand.RunAsync(device, cli.Output, resolver, fromMenu, cancellationToken).ConfigureAwait(false);
		}
		var dongle = device.Variant == "DONGLE";
		var port = device.CommandPortName
			?? throw new CliFailure(ExitCode.Environment, $"{device.Handle} has no USB command port, so its log cannot be read.");

		var last = cli.Last;

		// `--last` only bounds what this run reads; `--output` is what saves anything.
		var path = cli.Output;
		// Saving to a file turns the screen off unless a menu later picks Screen and file.
		var toScreen = path is null;

		// A menu asks only what the command line left open.
		RecentFolders? recent = null;
		string? folderToRemember = null;
		// Prompts appear only from the menu on an interactive console; a command-line run keeps
		// its null last and its screen-only default.
		if (fromMenu && interaction.IsInteractive) {
			// The ??= keeps a --last already given; a null choice means the whole log.
			last ??= interaction.Choose("How much of the log?", MenuChoices, n => n is null ? "All of it" : $"The newest {n} records", "--last <n>");
			if (path is null) {
				var destination = interaction.Choose("What should happen to it?", DestinationChoices, DestinationLabel, "--output <file>");
				if (destination is not Destination.Screen) {
					recent = new RecentFolders();
					(path, folderToRemember) = AskTarget(interaction, recent);
					toScreen = destination is Destination.ScreenAndFile;
				}
			}
		}

		// The read blocks on the port, so it runs off the caller's thread.
		var result = await Task.Run(() => Read(port, dongle, last, interaction, cancellationToken), cancellationToken).ConfigureAwait(false);

		// Stamped after the read finishes, so the saved report's time comes after every record in
		// it.
		var generatedAt = DateTimeOffset.Now;
		if (toScreen) {
			Show(result, cli.Json);
		}
		if (path is not null) {
			Save(path, cli.Json ? Json(result) : DeviceLogFormatter.Document(result, generatedAt), result);
			if (folderToRemember is not null) {
				// A folder is remembered only after the save succeeded; a failed save throws
				// before this.
				recent!.Remember(folderToRemember);
			}
		}

		CliAnsiConsole.Info(Summary(result));
		return ExitCode.Success;
	}

	/// <summary>Where a log read from a menu goes.</summary>
	internal enum Destination {
		Screen,
		File,
		ScreenAndFile,
	}

	private static string DestinationLabel(Destination destination) => destination switch {
		Destination.Screen => "Show it here",
		Destination.File => "Save it to a file",
		Destination.ScreenAndFile => "Show it here and save it to a file",
		_ => destination.ToString(),
	};

	/// <summary>Asks where the report goes: a remembered folder, the usual ones, or one typed - then a name to give it.</summary>
	private static (string Path, string? RememberedFolder) AskTarget(Interaction interaction, RecentFolders recent) {
		var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		var temp = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetTempPath());
		var (folders, preselect) = FolderChoices(documents, temp, recent.Existing());
		var choice = preselect is null
			? interaction.Choose("Save it in which folder?", folders, c => c.Label, "--output <file>")
			: interaction.Choose("Save it in which folder?", folders, c => c.Label, "--output <file>", preselect);
		var folder = choice.Folder ?? AskFolder(interaction);
		var name = AskFileName(interaction, folder);
		// Documents and Temp are never remembered, since FolderChoices always lists them anyway.
		return (System.IO.Path.Combine(folder, name), choice.Remember && !IsFixed(folder, documents, temp) ? folder : null);
	}

	/// <summary>Documents and Temp always lead in their fixed order; a remembered folder never sits among them, nor duplicates one.</summary>
	/// <remarks>Not private only so the tests can name it: the remembered folders come before Other, and the fixed entries never move for them.</remarks>
	internal static (List<FolderChoice> Folders, FolderChoice? Preselected) FolderChoices(string documents, string temp, IEnumerable<string> remembered) {
		var folders = new List<FolderChoice>();
		// Documents can come back empty where there is no such folder; it is then left off the
		// list, and IsFixed never matches the empty string.
		if (documents.Length > 0) {
			folders.Add(new($"Documents ({documents})", documents, false));
		}
		folders.Add(new($"Temp ({temp})", temp, false));
		// Remembered folders keep the order RecentFolders.Existing gives; any equal to Documents
		// or Temp are dropped, not moved.
		var rest = remembered.Where(f => !IsFixed(f, documents, temp)).Select(f => new FolderChoice(f, f, true))
			.ToList();
		// The remembered folders, most recent first, go ahead of the last-place "Other — type a folder" choice.
		folders.AddRange(rest);
		folders.Add(new("Other — type a folder", null, true));
		// The most recent remembered folder is the one selected first, when there is one.
		return (folders, rest.Count > 0 ? rest[0] : null);
	}

	/// <summary>Whether <paramref name="folder" /> is Documents or Temp, which are always on the list anyway.</summary>
	private static bool IsFixed(string folder, string documents, string temp)
		=> documents.Length > 0 && RecentFolders.Same(folder, documents) || RecentFolders.Same(folder, temp);

	/// <summary>Asks for a folder until it is one: expands <c>%NAME%</c> parts, refuses a file, and offers to make one that is not there.</summary>
	private static string AskFolder(Interaction interaction) {
		while (true) {
			// The answer already passed FolderProblem, so GetFullPath is not expected to throw
			// here.
			var folder = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(interaction.Ask("Folder:", null, "--output <file>", FolderProblem)));
			if (Directory.Exists(folder)) {
				return folder;
			}
			if (!interaction.Agree($"{folder} does not exist. Create it?", "--output <file>")) {
				// Declining to create asks for the folder again rather than ending the command.
				continue;
			}
			try {
				Directory.CreateDirectory(folder);
				return folder;
			} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
				// A folder that cannot be created reports the error and asks again; the loop ends
				// only on an existing or newly made folder.
				CliAnsiConsole.Error($"Could not create {folder}: {exception.Message}");
			}
		}
	}

	/// <summary>Why the answer is not a folder a report can be written into, or <c>null</c> when it is. Not private only so the tests can name it.</summary>
	internal static string? FolderProblem(string answer) {
		if (answer.Length is 0) {
			return "Type a folder.";
		}

		string full;
		try {
			full = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(answer));
		} catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) {
			return $"That is not a folder: {exception.Message}";
		}

		// A name cannot hold any of these, though a full path's own prefix may (`C:\`). Reporting the
		// first offender by name says what to fix; File.Open's message for the same path does not.
		var root = System.IO.Path.GetPathRoot(full) ?? string.Empty;
		// Only the part after the root is checked, so "C:\" itself is not refused for its colon.
		foreach (var segment in full[root.Length..].Split(System.IO.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
			if (segment.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) {
				return $"'{segment}' has a character a folder name cannot have: \\ / : * ? \" < > |";
			}
		}
		return File.Exists(full) ? "That is a file, not a folder." : null;
	}

	/// <summary>Asks for a name until it is one, adding the file's own ending when none was given, and asks before replacing a file.</summary>
	private static string AskFileName(Interaction interaction, string folder) {
		var suggestion = $"zalnelio-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
		while (true) {
			// The name is checked and used with .txt already added, so "report" is checked as
			// report.txt, matching the name that gets saved.
			var name = WithExtension(interaction.Ask("File name:", suggestion, "--output <file>", n => FileNameProblem(folder, n)));
			var path = System.IO.Path.Combine(folder, name);
			// Refusing to replace an existing file asks for another name, keeping the same
			// suggestion.
			if (!File.Exists(path) || interaction.Agree($"{path} already exists. Replace it?", "--output <file>")) {
				return name;
			}
		}
	}

	/// <summary>Adds <c>.txt</c> when the name has no ending at all.</summary>
	/// <remarks>Not private only so the tests can name it.</remarks>
	internal static string WithExtension(string name)
		=> System.IO.Path.HasExtension(name) ? name : name + ".txt";

	/// <summary>Why the answer is not a name the folder can be written under, or <c>null</c> when it is. Not private only so the tests can name it.</summary>
	internal static string? FileNameProblem(string folder, string name) {
		if (name.Length is 0) {
			return "Type a file name.";
		}
		if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) {
			return "A file name cannot have a folder in it, nor any of \\ / : * ? \" < > |";
		}
		// Names made only of dots, such as "." or "..", would point at a folder rather than a
		// file.
		if (name.Trim('.').Length is 0) {
			return "That is not a file name.";
		}
		// A folder already named like the file, such as a folder called log.txt, cannot be written
		// over.
		return Directory.Exists(System.IO.Path.Combine(folder, WithExtension(name))) ? "That is a folder, not a file." : null;
	}

	/// <summary>Shows the records: as JSON when asked, as the plain report <see cref="DeviceLogFormatter.Text" /> returns on a redirected stdout, and drawn on the terminal otherwise.</summary>
	private static void Show(DeviceLogReadResult result, bool json) {
		if (json) {
			WriteStdout(Json(result));
			return;
		}
		// A redirected stdout gets the plain report, never a screen of markup nobody can read.
		if (Console.IsOutputRedirected) {
			WriteStdout(DeviceLogFormatter.Text(result));
			return;
		}
		DeviceLogView.Write(CliAnsiConsole.Stdout, result);
	}

	/// <summary>UTF-8 without a byte-order mark, so piping it to a file yields exactly what <see cref="Save" /> would have written.</summary>
	private static void WriteStdout(string text) {
		// A redirected stdout gets the UTF-8 bytes straight, rather than through whatever encoding
		// Console.Out would apply to them.
		if (Console.IsOutputRedirected) {
			using var stream = Console.OpenStandardOutput();
			// The whole text is written as one block; the stream is disposed here and reopened on
			// each call.
			stream.Write(System.Text.Encoding.UTF8.GetBytes(text));
			return;
		}
		Console.Out.Write(text);
		Console.Out.Flush();
	}

	/// <summary>Writes <paramref name="text" /> to <paramref name="path" />, whole.</summary>
	/// <remarks>
	/// Never appended: whatever was in the file before is replaced.
	/// </remarks>
	private static void Save(string path, string text, DeviceLogReadResult result) {
		try {
			File.WriteAllText(path, text);
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			throw new CliFailure(ExitCode.Environment, $"Could not write {path}: {exception.Message}");
		}
		CliAnsiConsole.Info($"Wrote {result.Records.Count} record(s) to [bold]{Markup.Escape(System.IO.Path.GetFullPath(path))}[/].");
	}

	private static DeviceLogReadResult Read(string port, bool dongle, int? last, Interaction interaction, CancellationToken cancellationToken) {
		ILogPageSource channel;
		try {
			channel = dongle
				? UsbPorts.OpenDongleLog(port)
				: new Hk5CommandChannel(port);
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) {
			throw new CliFailure(
				ExitCode.Environment,
				$"Could not open {port}: {exception.Message}",
				"Another program may be holding the port. Close it and try again.");
		}
		using (channel) {
			try {
				var reader = new DeviceLogReader((seq, offset) => Fetch(channel, port, seq, offset));
				if (!interaction.IsInteractive) {
					return reader.Read(last, null, cancellationToken);
				}
				// The bar counts the records read against the device's own count.
				DeviceLogReadResult? result = null;
				// AutoClear removes the bar once done, and it is drawn on stderr, so stdout holds
				// only the log.
				CliAnsiConsole.Stderr.Progress().AutoClear(true).Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(), new SpinnerColumn())
					.Start(ctx => {
						var task = ctx.AddTask("Reading the device log", maxValue: 1);
						var inline = new ImmediateProgress<DeviceLogProgress>(p => {
							// MaxValue is kept at least 1, so a device reporting zero expected
							// records still gives a valid bar.
							task.MaxValue = Math.Max(1, p.RecordsExpected);
							task.Value = p.RecordsRead;
							task.Description = $"Reading the device log: {p.RecordsRead} of {p.RecordsExpected} records";
						});
						result = reader.Read(last, inline, cancellationToken);
						// Filled to the end because a read stopped early by --last may not reach
						// RecordsExpected.
						task.Value = task.MaxValue;
					});
				return result!;
			} catch (DeviceLogReadException exception) {
				// Only Unsupported and Refused count as device failures; any other
				// outcome is reported as no answer, an environment problem.
				throw exception.Outcome switch {
					LogPageOutcome.Unsupported => new CliFailure(
						ExitCode.DeviceFailure,
						"This firmware cannot read its log over USB.",
						dongle
							? "This dongle firmware predates the log command. Install newer firmware with 'zalnelio update'."
							: "The get-log command arrived in firmware 5.0.34. Install newer firmware with 'zalnelio update'."),
					LogPageOutcome.Refused => new CliFailure(
						ExitCode.DeviceFailure,
						$"The device refused to read its log: {exception.Message}"),
					_ => new CliFailure(
						ExitCode.Environment,
						$"The device did not answer on {port}.",
						dongle
							? "Check the cable, then run 'zalnelio list' to see whether the device is still attached. A terminal or another program holding the dongle's port takes its answers."
							: "Check the cable, then run 'zalnelio list' to see whether the device is still attached. Firmware before 5.1.1 uses an older command protocol and never answers; install newer firmware with 'zalnelio update'."),
				};
			} catch (FormatException exception) {
				throw new CliFailure(
					ExitCode.DeviceFailure,
					$"The device returned a log page this tool cannot read: {exception.Message}");
			}
		}
	}

	/// <summary>
	/// One page, through whichever transport serves <paramref name="channel" />.
	/// </summary>
	/// <remarks>
	/// Anything but a page ends the read with the reply's outcome, which
	/// <see cref="DeviceLogReader" /> reports as <see cref="DeviceLogReadException" />.
	/// </remarks>
	private static byte[] Fetch(ILogPageSource channel, string port, uint seq, ushort offset) {
		var reply = channel.TryGetLogPage(seq, offset);
		// A page is taken only on Page, where Page is not null; every other outcome throws with the
		// device's error text or the port name.
		return reply.Outcome is LogPageOutcome.Page
			? reply.Page!
			: throw new DeviceLogReadException(reply.Outcome, reply.Error ?? $"no answer on {port}");
	}

	private static string Summary(DeviceLogReadResult result) {
		var summary = Markup.Escape(DeviceLogFormatter.ReadSummary(result));
		// An empty log gets only the grey summary and no note of an incomplete read.
		if (result.Count is 0) {
			return $"[grey]{summary}[/]";
		}
		// A read that ended short of the device's records says so after the summary.
		var incomplete = DeviceLogFormatter.IncompleteNote(result);
		return incomplete is null ? summary : $"{summary} [yellow]{Markup.Escape(incomplete)}[/]";
	}

	private static string Json(DeviceLogReadResult result) {
		var payload = new {
			result.Count,
			result.OldestSeq,
			result.NewestSeq,
			result.BootEpoch,
			// A binary record's text is its bytes in lower-case hex.
			Records = result.Records.Select(r => new {
				r.Seq,
				r.BootEpoch,
				r.UptimeMs,
				r.TotalLength,
				r.IsText,
				Text = r.Text ?? Convert.ToHexStringLower(r.Bytes),
				r.Incomplete,
				r.SkippedBefore,
			}),
		};
		return JsonSerializer.Serialize(payload, JsonOutput.Options) + Environment.NewLine;
	}

	/// <summary>An asked-for <see cref="IProgress{T}" /> that reports where it is called. <see cref="Progress{T}" /> would defer to a synchronization context the worker thread may not have.</summary>
	private sealed class ImmediateProgress<T>(Action<T> handler) : IProgress<T> {
		public void Report(T value) => handler(value);
	}

	/// <summary>
	/// One folder a report can be saved into: <paramref name="Label" /> is what the menu shows,
	/// <paramref name="Folder" /> is <c>null</c> for the one typed in, and <paramref name="Remember" />
	/// says remembering the answer is offered for it.
	/// </summary>
	internal sealed record FolderChoice(string Label, string? Folder, bool Remember);
}
