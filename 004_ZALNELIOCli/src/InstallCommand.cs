using System.Net.Http;
using ZALNELIO.FwUpdate;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace ZALNELIO.Cli;

/// <summary>
/// The two commands that put firmware onto a device: <c>update</c> installs another build of the
/// firmware the device already runs, and <c>change-role</c> is the deliberate, prompting path that
/// installs the other one.
///
/// One implementation backs both, because every step after the choice is the same: resolve a build,
/// download it, check it, upload it, confirm it. What differs is only which variants are allowed —
/// and that is decided first, before anything else.
/// </summary>
internal sealed class InstallCommand
{
    private readonly Interaction _interaction;
    private readonly ILogger _logger;
    private readonly IFirmwareCatalog _catalog;
    private readonly ModelCodeCache _modelCache;

    public InstallCommand(Interaction interaction, ILogger logger, IFirmwareCatalog catalog,
        ModelCodeCache modelCache)
    {
        _interaction = interaction;
        _logger = logger;
        _catalog = catalog;
        _modelCache = modelCache;
    }

    /// <summary>
    /// <paramref name="verb"/> decides which variant may be installed; <c>change-role</c> may name it
    /// with <c>--to</c>.
    /// </summary>
    public async Task<ExitCode> RunAsync(Verb verb, UsbDeviceInfo device,
        DeviceDescription description, CommandLine cli, CancellationToken cancellationToken)
    {
        // With no known variant there is nothing to tell an update from a role change, so the
        // command stops before any prompt, download or connection.
        var deviceVariant = description.EffectiveVariant
            ?? throw new CliFailure(ExitCode.Usage,
                "This tool cannot tell which firmware the device is running, so it cannot tell an "
                + "update from a role change.",
                "Run 'zalnelio info' to see what the device does report.");

        // Decided before the confirmation and the download, so every later step checks against
        // this one value.
        var allowedVariant = ResolveAllowedVariant(verb, deviceVariant, cli.To);

        if (verb == Verb.ChangeRole)
        {
            // Confirm is given the --yes flag and its name; the role change goes no further unless
            // it returns.
            _interaction.Confirm(
                $"This will change the device from {deviceVariant} to {allowedVariant}. "
                + "Its identity, credentials and bonds are preserved. Continue?",
                cli.Yes, "--yes");
        }

        // The image is chosen and the download happens BEFORE the connection is opened: a bad file
        // or a failed download should not leave the device sitting connected mid-offer, and it means
        // the user finds out about a missing --file before the USB layer does.
        PendingImage image;
        if (cli.File is { } path)
        {
            image = LoadLocalImage(path, cli.Variant);
        }
        else
        {
            image = await FetchFromCatalogAsync(verb, description, allowedVariant, cli, cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs for both sources: a catalogue entry carries its variant, and a local file carries
        // whatever --variant, its metadata or the user's answer said.
        EnforceVariantRule(verb, image, deviceVariant, allowedVariant);
        // The version check here is only for local files; the catalogue path ran its own before
        // downloading.
        if (cli.File is not null)
        {
            // A local image has no entry to say what it is, so its version has to be read off the
            // image itself before it can be refused for being older. A catalogue-fetched build was
            // already checked when it was chosen, by its own published version.
            EnforceNotOlderThanRunning(
                McubootVersion.FromImage(image.Bytes), description.Version.Value);
        }

        return await InstallAsync(device, image, allowedVariant, cli, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// <c>change-role</c> with no <c>--to</c> means the OTHER variant, which is the natural reading
    /// of the command: there are exactly two, and one of them is the one already running.
    ///
    /// <c>update</c> always means the variant already running — the tool will not ship the other one
    /// by "updating".
    /// </summary>
    internal static string ResolveAllowedVariant(Verb verb, string deviceVariant, string? explicitTarget)
    {
        if (verb == Verb.Update)
        {
            return deviceVariant;
        }

        // An explicit --to wins over the computed opposite; a null from Opposite means the running
        // variant has no known partner.
        var opposite = explicitTarget
            ?? FirmwareVariants.Opposite(deviceVariant)
            ?? throw new CliFailure(ExitCode.Usage,
                $"There is no other variant to change to from '{deviceVariant}'.");

        // Ordinal comparison, so a --to that differs from the running variant only in letter case
        // counts as a different variant and passes this check.
        if (string.Equals(opposite, deviceVariant, StringComparison.Ordinal))
        {
            // e.g. `--to DONGLE` on a dongle. Installing it would reinstall the same firmware, which
            // is `update`, not a role change. Refused rather than quietly doing a reinstall, because
            // after it the command's own claim ('a different device') would be false and the user
            // would not learn why.
            throw new CliFailure(ExitCode.Usage,
                $"The device is already running {deviceVariant}, so changing its role to {opposite} "
                + "would change nothing.",
                "To reinstall the same firmware, use 'zalnelio update'.");
        }

        return opposite;
    }

    /// <summary>
    /// Refuses an image that would DOWNGRADE the device, before anything reaches it.
    ///
    /// The comparison is only made when both versions are KNOWN. A version the device did not report
    /// cannot say whether the image goes backwards, and refusing then would be refusing on a guess.
    /// </summary>
    internal static void EnforceNotOlderThanRunning(McubootVersion? image, string? runningVersion)
    {
        // A null image version, or a running version that does not parse, skips the check rather
        // than refusing.
        if (image is not { } installing) return;
        if (!McubootVersion.TryParse(runningVersion, out var running)) return;

        // An equal version passes, so the same build can be reinstalled.
        if (installing >= running) return;

        throw new CliFailure(ExitCode.Usage,
            $"The device is running {running} and this image is {installing}, which is older. "
            + "The bootloader would refuse it, so it is refused here instead — before the download "
            + "and the upload, which would have erased the image a revert returns to.",
            "Install the same version or a newer one.");
    }

    /// <summary>
    /// The gate: an image must state its variant, and that variant must be the one the command allows.
    /// </summary>
    internal static void EnforceVariantRule(Verb verb, PendingImage image,
        string deviceVariant, string allowedVariant)
    {
        if (image.Variant is null)
        {
            // Almost always a local file with no metadata beside it, where a catalogue build or a
            // question would have answered it.
            throw new CliFailure(ExitCode.Usage,
                "This image does not say which firmware it is, so it cannot be checked against the device.",
                "Say which it is with --variant SECKEY or --variant DONGLE. That supplies the "
                + "missing fact — the command's own rule still applies to the answer.");
        }

        // Matching the allowed variant is the only way through; for change-role that variant is
        // already known to differ from the running one.
        if (string.Equals(image.Variant, allowedVariant, StringComparison.Ordinal)) return;

        if (verb == Verb.Update)
        {
            throw new CliFailure(ExitCode.Usage,
                $"This image is {image.Variant} firmware and the device is running {deviceVariant}. "
                + $"Installing it would make the device a different product.",
                "'zalnelio change-role' is the command that does that deliberately.");
        }

        // Only change-role reaches this point, with an image of the variant the device already
        // runs.
        throw new CliFailure(ExitCode.Usage,
            $"This image is {image.Variant} firmware, and the device is already running "
            + $"{deviceVariant}, so changing its role would change nothing.",
            "'zalnelio update' is the command for reinstalling the firmware a device already runs.");
    }

    private PendingImage LoadLocalImage(string path, string? statedVariant)
    {
        // Checked first so a missing file gives a usage error instead of an I/O error from the
        // read.
        if (!File.Exists(path))
        {
            throw new CliFailure(ExitCode.Usage, $"There is no file at '{path}'.");
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new CliFailure(ExitCode.Environment, $"Could not read '{path}': {e.Message}");
        }

        // A variant given on the command line wins; otherwise a metadata file beside the image may
        // say which firmware it is, and failing that the user is asked.
        var variant = statedVariant ?? ReadVariantFromMetadata(path);

        // Without a console the variant stays null and EnforceVariantRule refuses the image with
        // the --variant hint.
        if (variant is null && _interaction.IsInteractive)
        {
            CliAnsiConsole.Info(
                $"[yellow]?[/] No metadata beside {Markup.Escape(Path.GetFileName(path))} says which "
                + "firmware it is.");
            // The two products differ only in their keys, so the choice is the user's to make.
            variant = _interaction.Choose(
                "Which firmware is this file?",
                ["SECKEY", "DONGLE"],
                v => v,
                "--variant SECKEY|DONGLE");
        }

        return new PendingImage(bytes, variant, Path.GetFileName(path));
    }

    // Accepts zephyr.metadata.json beside zephyr.signed.(bin|hex), and the
    // image.signed.bin.metadata.json form. Only the "variant" field is read.
    private static string? ReadVariantFromMetadata(string imagePath)
    {
        // Candidates are tried in order and the first one holding a non-empty "variant" string
        // wins; a later file is never read once one answers.
        foreach (var candidate in MetadataCandidates(imagePath))
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(candidate));
                if (doc.RootElement.TryGetProperty("variant", out var v)
                    && v.GetString() is { Length: > 0 } stated)
                {
                    return stated;
                }
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException)
            {
                // Not required; a missing or unreadable metadata file just means we ask instead.
            }
        }
        return null;
    }

    private static IEnumerable<string> MetadataCandidates(string imagePath)
    {
        // A bare file name has no directory part, so the metadata is looked up in the current
        // directory.
        var directory = Path.GetDirectoryName(imagePath) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(imagePath);
        // For zephyr.signed.bin the stem is zephyr.signed, giving zephyr.signed.metadata.json; the
        // next line gives zephyr.signed.bin.metadata.json.
        yield return Path.Combine(directory, stem + ".metadata.json");
        yield return Path.Combine(directory, Path.GetFileName(imagePath) + ".metadata.json");
        yield return Path.Combine(directory, "zephyr.metadata.json");
    }

    private async Task<PendingImage> FetchFromCatalogAsync(Verb verb, DeviceDescription description,
        string allowedVariant, CommandLine cli, CancellationToken cancellationToken)
    {
        var modelCode = ResolveModelCode(description, cli);

        IReadOnlyList<FirmwareCatalogEntry> entries;
        try
        {
            entries = await _catalog.ListAsync(modelCode, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new CliFailure(ExitCode.Environment,
                $"Could not reach the firmware catalog: {e.Message}");
        }
        catch (FirmwareCatalogException e)
        {
            throw new CliFailure(ExitCode.Environment, e.Message);
        }

        // The variant filter comes BEFORE any version logic, so a build of the other variant is never
        // offered to this device.
        var candidates = FirmwareSelector.ForVariant(entries, allowedVariant);
        // The hint counts the builds of other variants for this model, which tells a wrong model
        // code apart from a model that has no build of this variant.
        if (candidates.Count == 0)
        {
            throw new CliFailure(ExitCode.Environment,
                $"The catalog publishes no {allowedVariant} firmware for model {modelCode}.",
                entries.Count > 0
                    ? $"It does publish {entries.Count} build(s) of other variants for that model."
                    : "Check the model code with --model.");
        }

        var chosen = ChooseBuild(verb, candidates, description, cli, allowedVariant);

        // A build whose version did not parse is not refused here.
        EnforceNotOlderThanRunning(chosen.ParsedVersion, description.Version.Value);

        CliAnsiConsole.Info($"[green]>[/] Downloading {Markup.Escape(chosen.Describe())}");
        byte[] bytes;
        try
        {
            bytes = await _catalog.DownloadAsync(chosen.Id, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or FirmwareCatalogException)
        {
            throw new CliFailure(ExitCode.Environment, $"Could not download the build: {e.Message}");
        }

        return new PendingImage(bytes, chosen.Variant, chosen.Describe());
    }

    /// <summary>
    /// Which model to look up. In the order of confidence: an explicit <c>--model</c> (remembered for
    /// this device), what the device reports, whatever this device was last resolved under, the
    /// device's effective model, then ZALNELIO0.
    /// </summary>
    private string ResolveModelCode(DeviceDescription description, CommandLine cli)
    {
        if (cli.ModelCode is { Length: > 0 } explicitModel)
        {
            // Remembered under the device's serial so a later run without --model resolves the
            // same model.
            _modelCache.Remember(description.Serial.Value, explicitModel);
            return explicitModel;
        }

        // A model the device reports outranks the cache, so a remembered value is only a fallback
        // when the device reports none.
        if (description.ModelCode.IsStated
            && description.ModelCode.Value is { Length: > 0 } reported)
        {
            return reported;
        }

        if (_modelCache.TryGet(description.Serial.Value) is { Length: > 0 } remembered)
        {
            return remembered;
        }
        return description.EffectiveModelCode ?? "ZALNELIO0";
    }

    private FirmwareCatalogEntry ChooseBuild(Verb verb, IReadOnlyList<FirmwareCatalogEntry> candidates,
        DeviceDescription description, CommandLine cli, string allowedVariant)
    {
        // An exact --version wins over --latest and over asking; an unpublished version lists what
        // is published.
        if (cli.Version is { Length: > 0 } version)
        {
            var exact = FirmwareSelector.ByVersion(candidates, allowedVariant, version);
            if (exact is null)
            {
                throw new CliFailure(ExitCode.Usage,
                    $"The catalog publishes no {allowedVariant} build at version {version}.",
                    "Published: " + string.Join(", ", candidates.Select(c => c.Version)));
            }
            return exact;
        }

        // Without a console the newest build is taken as if --latest were given, so scripts never
        // block on a question.
        if (cli.Latest || !_interaction.IsInteractive)
        {
            // Takes index 0 as the newest, so ForVariant must return builds newest first.
            var newest = candidates[0];

            if (verb == Verb.Update)
            {
                // Only `update`: "this device is already current" is a successful outcome —
                // change-role never refuses this way, because installing the opposite variant can
                // never be a no-op.
                if (!FirmwareSelector.IsNewerThanRunning(newest, description.Version.Value))
                {
                    // Thrown with ExitCode.Success so that an already-current device ends the run
                    // without counting as a failure.
                    throw new CliFailure(ExitCode.Success,
                        $"The device is already running {description.Version.Value ?? "this build"} "
                        + $"and the newest published {allowedVariant} build is {newest.Version}. Nothing to do.");
                }
            }
            return newest;
        }

        // Versions may not be unique, so the listing is indexed rather than matched by version string.
        return _interaction.Choose(
            $"Which {allowedVariant} build?",
            candidates,
            c => DescribeCandidate(c, description.Version.Value),
            "--latest or --version <v>");
    }

    // Older builds stay listed, marked as such.
    private static string DescribeCandidate(FirmwareCatalogEntry entry, string? runningVersion)
    {
        var older = entry.ParsedVersion is { } installing
            && McubootVersion.TryParse(runningVersion, out var running)
            && installing < running;

        return older
            ? $"{entry.Describe()}  — older than the device, cannot be installed"
            : entry.Describe();
    }

    private async Task<ExitCode> InstallAsync(UsbDeviceInfo device, PendingImage image,
        string allowedVariant, CommandLine cli, CancellationToken cancellationToken)
    {
        var connector = new UsbHandleSmpConnector(device.Handle, logger: _logger);

        // Connecting last means none of the asking happened while the line was open, so a timeout
        // here can no longer be a user who stopped to type an answer.
        await using var client = await FirmwareUpdateClient.ConnectAsync(connector, _logger,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        UpdateResult result;
        try
        {
            result = await RunWithProgressAsync(client, image, cancellationToken).ConfigureAwait(false);
        }
        catch (SmpException e)
        {
            throw new CliFailure(ExitCode.DeviceFailure, e.Message);
        }

        // What the device booted, read off its product ID rather than inferred from which file was
        // chosen.
        var bootedProductId = connector.LastSeenProductId;
        // A product ID the tool does not map gives a null variant, and then the variant comparison
        // below is skipped.
        var booted = bootedProductId is { } pid ? Hk5UsbIds.VariantOf(pid) : null;

        // The JSON is written before the outcome checks, so a script gets the document on failure
        // as well as success.
        if (cli.Json)
        {
            System.Console.Out.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    connection = device.Handle,
                    image = image.Description,
                    version = result.RunningVersion,
                    confirmed = result.Confirmed,
                    variant = booted,
                    // What was permitted, so a script can tell "change-role succeeded" from
                    // "update ran but the tool would have refused the other variant".
                    allowedVariant,
                },
                JsonOutput.Options));
        }

        // A wrong variant is reported before an unconfirmed image, because it is the worse result.
        if (booted is not null && !string.Equals(booted, allowedVariant, StringComparison.Ordinal))
        {
            CliAnsiConsole.Error(
                $"The device came back running {booted}, not {allowedVariant}. The swap did not take.");
            return ExitCode.DeviceFailure;
        }

        if (!result.Confirmed)
        {
            CliAnsiConsole.Error(
                $"The device is running {result.RunningVersion} but the image is unconfirmed, "
                + "so the next reset will revert it.");
            return ExitCode.Incomplete;
        }

        CliAnsiConsole.Info(
            $"[green]OK[/] Running {Markup.Escape(result.RunningVersion)}"
            + (booted is null ? "" : $" ({Markup.Escape(booted)})") + ", confirmed.");
        return ExitCode.Success;
    }

    private async Task<UpdateResult> RunWithProgressAsync(FirmwareUpdateClient client,
        PendingImage image, CancellationToken cancellationToken)
    {
        // Without a console there are no progress bars, only the update itself.
        if (!_interaction.IsInteractive)
        {
            return await client.UpdateAsync(image.Bytes, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }

        UpdateResult? result = null;
        await CliAnsiConsole.Stderr.Progress()
            .AutoClear(false)
            .Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(),
                     new RemainingTimeColumn(), new SpinnerColumn())
            .StartAsync(async ctx =>
            {
                // The bar is sized in bytes of the image, so it fills as data goes over the wire.
                var upload = ctx.AddTask("Uploading", maxValue: image.Bytes.Length);
                // Offset counts bytes sent, matching the bar's maxValue of the image length.
                var uploadProgress = new Progress<UploadProgress>(p => upload.Value = p.Offset);

                // The stages after the upload share one line, renamed as each stage begins.
                ProgressTask? after = null;
                // Reported inline so the stage line is created and renamed in step with the
                // update, not later on another thread.
                var stages = new ImmediateProgress<UpdateStage>(stage =>
                {
                    // The upload has its own bar.
                    if (stage == UpdateStage.Uploading) return;

                    // Created on the first stage after the upload and reused for every later one,
                    // so they share one line.
                    after ??= ctx.AddTask(StageLabel(stage), new ProgressTaskSettings { MaxValue = 1 });
                    after.IsIndeterminate = true;
                    after.Description = StageLabel(stage);
                });

                result = await client.UpdateAsync(
                    image.Bytes,
                    progress: uploadProgress,
                    stages: stages,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                if (after is not null)
                {
                    after.Description = "Installed";
                    after.IsIndeterminate = false;
                    after.Value = after.MaxValue;
                }
            })
            .ConfigureAwait(false);

        // StartAsync completes only after the delegate has assigned result, so it is not null
        // here.
        return result!;
    }

    private static string StageLabel(UpdateStage stage) => stage switch
    {
        UpdateStage.MarkingForTest => "Marking the new image for install",
        UpdateStage.Resetting => "Restarting the device",
        UpdateStage.Reconnecting => "Reconnecting — the device drops off USB and comes back",
        UpdateStage.Verifying => "Checking what the device booted",
        UpdateStage.Confirming => "Confirming the new image",
        _ => stage.ToString(),
    };

    // Reports inline on the calling thread instead of posting the way Progress<T> does.
    private sealed class ImmediateProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public ImmediateProgress(Action<T> handler) => _handler = handler;

        public void Report(T value) => _handler(value);
    }
}
