namespace ZALNELIO.Cli;

using FwUpdate;
using Spectre.Console;

/// <summary>Follows the device's live log - its secondary USB port, which is firmware-gated to
/// beta images (<see cref="LiveLogFollower" />, <c>docs/device-log.md</c>). Only a beta image has
/// anything on it, hence the gate before opening - though a port's name can come back a moment
/// too soon after a reconnect, which is what <see cref="RecheckAsync" /> is for. Writes the lines
/// to stdout, colours them on a terminal, and never waits out idle: the only way to stop is Esc,
/// Ctrl+C, or the device going away (<see cref="DeviceWentAwayException" />).</summary>
internal static class LiveLogCommand {
	/// <summary>How long a port's rename may take to show on the listing (<see cref="RecheckAsync" />).</summary>
	private static readonly TimeSpan StaleListingWait = TimeSpan.FromSeconds(2);

	public static async Task<ExitCode> RunAsync(
		UsbDeviceInfo device,
		string output,
		DeviceResolver resolver,
		bool fromMenu,
		CancellationToken cancellationToken) {
		// The port name comes from the listing read when the device was resolved; a null here
		// means the image has no live log port, not that the port is busy.
		var port = device.LogPortName ?? throw NoLogPort(device);
		// The file is opened before anything is followed, so a path that cannot be written fails
		// the command before the port is touched.
		await using var file = OpenOutput(output);
		// A redirected stdout gets plain UTF-8 lines with no markup; null means the terminal path,
		// where each line is coloured instead.
		await using var stdout = Console.IsOutputRedirected
			? PlainWriter(Console.OpenStandardOutput())
			: null;
		// Linked so that Esc can cancel the follow without cancelling the caller's token, which
		// the menu check below still reads to tell Ctrl+C from Esc.
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// Started before the follow and awaited in the finally, so the key watcher never outlives
		// the command.
		var escape = WatchForEscapeAsync(stop);
		// The follower re-reads the port name by handle, compared without case, so a device that
		// comes back under a new name is still found.
		var follower = new LiveLogFollower(
			currentPort: () => resolver.All().FirstOrDefault(d => string.Equals(d.Handle, device.Handle, StringComparison.OrdinalIgnoreCase))?.LogPortName);
		try {
			CliAnsiConsole.Info(
				$"Following the live log on [bold]{Markup.Escape(port)}[/]. " +
				(Console.IsInputRedirected ? "Ctrl+C stops." : "Esc or Ctrl+C stops."));
			if (output is not null) {
				CliAnsiConsole.Info($"Writing the same lines to [bold]{Markup.Escape(Path.GetFullPath(output))}[/].");
			}
			// A FileNotFoundException gets exactly one retry, after a fresh listing; a second one
			// from the retry is not caught here and propagates.
			try {
				await follower.FollowAsync(
					port,
					line => {
						if (stdout is not null) {
							stdout.WriteLine(line);
						} else {
							CliAnsiConsole.Stdout.MarkupLine(Colour(line));
						}
						file?.WriteLine(line);
					},
					onEvent: static (what, portName) => {
						// The report delegates are static, so they can use only their arguments
						// and the console, never the output writers.
						if (what == LiveLogPortEvent.Lost) {
							CliAnsiConsole.Info($"[yellow]--- the device went away (a reset?); waiting for {Markup.Escape(portName)} to come back ---[/]");
						} else {
							CliAnsiConsole.Info($"[grey]--- {Markup.Escape(portName)} is back; following again ---[/]");
						}
					},
					stop.Token).ConfigureAwait(false);
			} catch (FileNotFoundException) {
				// The name in `device` was read a moment ago, and may now be stale. Ask again before giving up.
				port = await RecheckAsync(device, resolver, stop.Token).ConfigureAwait(false);
				await follower.FollowAsync(
					port,
					line => {
						if (stdout is not null) {
							stdout.WriteLine(line);
						} else {
							CliAnsiConsole.Stdout.MarkupLine(Colour(line));
						}
						file?.WriteLine(line);
					},
					onEvent: static (what, portName) => {
						if (what == LiveLogPortEvent.Lost) {
							CliAnsiConsole.Info($"[yellow]--- the device went away (a reset?); waiting for {Markup.Escape(portName)} to come back ---[/]");
						} else {
							CliAnsiConsole.Info($"[grey]--- {Markup.Escape(portName)} is back; following again ---[/]");
						}
					},
					stop.Token).ConfigureAwait(false);
			} catch (UnauthorizedAccessException) {
				throw new CliFailure(
					ExitCode.Environment,
					$"Another program holds {port}, the device's live log port.",
					"Close the terminal or tool that has it open, then try again. Only one program can read it.");
			} catch (IOException exception) {
				throw new CliFailure(
					ExitCode.Environment,
					$"Could not open {port}: {exception.Message}",
					"Run 'zalnelio list' to see whether the device is still attached.");
			}
		} finally {
			// Cancels the Esc watcher when the follow ended on its own or threw, then waits for
			// it, so no key is read after this method returns.
			await stop.CancelAsync().ConfigureAwait(false);
			await escape.ConfigureAwait(false);
		}
		// A Ctrl+C leaves this method by throwing when run from the menu, and by returning Success
		// otherwise.
		if (fromMenu) {
			// A menu shows the result and waits for Enter; returning now would skip the wait,
			// because Ctrl+C is how this stops and it rides the token the caller handed in.
			cancellationToken.ThrowIfCancellationRequested();
		}
		CliAnsiConsole.Info("[grey]Stopped following.[/]");
		return ExitCode.Success;
	}

	/// <summary>The one way to say a device has no live log port - the same words for the same fact.</summary>
	private static CliFailure NoLogPort(UsbDeviceInfo device)
		=> new(
			ExitCode.DeviceFailure,
			$"{DeviceResolver.Describe(device)} has no live log port.",
			"Only a beta image has one. 'zalnelio log' reads the stored log, which every image keeps.");

	/// <summary>
	/// Re-reads the listing before giving up on a port name that <see cref="FileNotFoundException" /> says is stale.
	/// </summary>
	private static async Task<string> RecheckAsync(UsbDeviceInfo device, DeviceResolver resolver, CancellationToken cancellationToken) {
		// Gives the listing StaleListingWait (2 seconds) to catch up before asking again;
		// cancellation during the wait ends the recheck.
		await Task.Delay(StaleListingWait, cancellationToken).ConfigureAwait(false);
		var current = resolver.All().FirstOrDefault(d => string.Equals(d.Handle, device.Handle, StringComparison.OrdinalIgnoreCase))
			?? throw new CliFailure(
				ExitCode.Environment,
				"The device is no longer attached.",
				"Run 'zalnelio list' to see what is attached.");
		// The device may still be attached but without a log port, which gets the same failure as
		// the first check.
		return current.LogPortName ?? throw NoLogPort(current);
	}

	/// <summary>Escapes the line, and colours it by firmware severity (<c>&lt;err&gt;</c>, <c>&lt;wrn&gt;</c>) or loss marker.</summary>
	/// <remarks>Not private only so the tests can name it: colour is what <see cref="RunAsync" />
	/// does with the firmware's severity, and a test with no terminal could not tell.</remarks>
	internal static string Colour(string line) {
		var escaped = Markup.Escape(line);
		// Checked in the order error, warning, loss marker: a line holding both <err> and <wrn>
		// comes out red.
		if (line.Contains("<err>", StringComparison.Ordinal)) {
			return $"[red]{escaped}[/]";
		}
		if (line.Contains("<wrn>", StringComparison.Ordinal)) {
			return $"[yellow]{escaped}[/]";
		}
		// Only a whole line framed as "--- ... dropped ---" is greyed, so a record merely
		// mentioning "dropped" keeps its normal colour.
		if (line.StartsWith("--- ", StringComparison.Ordinal) && line.EndsWith(" dropped ---", StringComparison.Ordinal)) {
			return $"[grey]{escaped}[/]";
		}
		return escaped;
	}

	/// <summary>Creates <paramref name="path" /> fresh, or returns <c>null</c> when there is no file to write.</summary>
	private static StreamWriter? OpenOutput(string? path) {
		if (path is null) {
			return null;
		}
		try {
			// FileMode.Create truncates an existing file; FileShare.Read lets another program read
			// the file while lines are still being written.
			return PlainWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read));
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			throw new CliFailure(ExitCode.Environment, $"Could not write {path}: {exception.Message}");
		}
	}

	/// <summary>UTF-8 without a byte-order mark, \n line endings, flushed line by line - the log is plain text.</summary>
	private static StreamWriter PlainWriter(Stream stream)
		=> new(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
			{
				AutoFlush = true,
				NewLine = "\n",
			};

	/// <summary>Cancels <paramref name="stop" /> on Esc - the only way out that is not killing the process.</summary>
	/// <remarks><c>KeyAvailable</c> is polled rather than awaited on <c>ReadKeyAsync</c>, which does not
	/// observe any cancellation token.</remarks>
	private static async Task WatchForEscapeAsync(CancellationTokenSource stop) {
		if (Console.IsInputRedirected) {
			return;
		}
		try {
			while (!stop.IsCancellationRequested) {
				while (Console.KeyAvailable) {
					if (Console.ReadKey(intercept: true).Key == ConsoleKey.Escape) {
						await stop.CancelAsync().ConfigureAwait(false);
						return;
					}
				}
				// Polled every 100 ms; cancelling stop.Token ends the delay with
				// OperationCanceledException, caught below.
				await Task.Delay(100, stop.Token).ConfigureAwait(false);
			}
		} catch (OperationCanceledException) {
			// The follow ended first; there is nothing left to watch.
		} catch (InvalidOperationException) {
			// The console lost its input handle while we waited (a redirected host).
		}
	}
}
