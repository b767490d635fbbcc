/*
 * Builds a NuGet package from the project in the current directory and copies the resulting .nupkg
 * to every destination named on the command line, either a local path or an SSH host over SFTP.
 * ReadArgs must run first, because it fills the static Mode, Target, Destinations, Flags and
 * Verbose properties that Main and its lambdas read later. Main then runs three stages in order:
 * it prepares and saves the project file, runs 'dotnet pack' into a temporary directory, and
 * uploads the package to destinations in parallel. Each undoable step adds a callback to
 * RestoreActions. Ctrl+C, a failed stage, or a run in which no destination succeeded replays that
 * list or restores the project file directly.
 */
using System.Diagnostics;
using System.Text;
using Renci.SshNet;
using Spectre.Console;

namespace talnofen.tools.Publish;

public static class Program
{
    /// <summary>
    /// Set by ReadArgs from the first argument; an unrecognised word is stored as (Mode)(-1) only
    /// long enough for ReadArgs to reject it.
    /// </summary>
    public static Mode Mode { get; set; }
    /// <summary>
    /// Only set in increment mode, so it stays null for overwrite runs; Main reads it through
    /// GetValueOrDefault only when Mode is Increment.
    /// </summary>
    public static IncrementTarget? Target { get; set; }
    /// <summary>
    /// Holds only the arguments before the first one that starts with '-', so "overwrite ./a ./b
    /// -v" yields ["./a", "./b"].
    /// </summary>
    public static string[] Destinations { get; set; }
    /// <summary>
    /// Maps each flag to the plain words that follow it up to the next flag, for example "--delta
    /// 2" becomes "--delta" -&gt; ["2"]; a flag with no words maps to an empty array.
    /// </summary>
    public static Dictionary<string, string[]> Flags { get; set; }
    public static bool Verbose { get; set; } = false;

    /// <summary>
    /// Undo callbacks in registration order: first the project-file restore, then the
    /// temporary-directory cleanup. Running the whole list more than once is possible, because
    /// several failure paths each call ForEach.
    /// </summary>
    public static List<Action> RestoreActions { get; set; } = [];

    /// <summary>
    /// Returns false after printing an error and the usage.
    /// </summary>
    public static bool ReadArgs(string[] args)
    {
        // With no arguments at all there is no mode to parse, so the usage is shown right away.
        if (args.Length < 1)
        {
            ShowError(Exceptions.missing_mode.EscapeMarkup());
            ShowHelp();
            return false;
        }

        switch (args[0])
        {
            case "overwrite":
                Mode = Mode.Overwrite;
                break;
            case "increment":
                Mode = Mode.Increment;
                break;
            default:
                // The -1 cast is a sentinel outside the named members, so the check below catches
                // every unknown word in one place.
                Mode = (Mode)(-1);
                break;
        }

        if (Mode == (Mode)(-1))
        {
            ShowError(Exceptions.could_not_parse_mode.EscapeMarkup(), args[0].EscapeMarkup());
            ShowHelp();
            return false;
        }

        // In increment mode the second argument is the target; in overwrite mode it is the first
        // destination. The message chosen here depends on which one is missing.
        if (args.Length < 2)
        {
            if (Mode == Mode.Increment)
            {
                ShowError(Exceptions.missing_increment_target.EscapeMarkup());
            }
            else if (Mode == Mode.Overwrite)
            {
                ShowError(Exceptions.missing_destinations.EscapeMarkup());
            }

            ShowHelp();
            return false;
        }

        // The default suits overwrite mode, where destinations start at the second argument;
        // increment mode replaces it below. Flags is reset to an empty map so Main can call
        // ContainsKey even when no flag was given.
        Destinations = args[1..];
        Flags = [];

        if (Mode == Mode.Increment)
        {
            // Increment needs at least mode, target and one more argument, e.g. "increment patch
            // ./out".
            if (args.Length < 3)
            {
                ShowError(Exceptions.missing_destinations.EscapeMarkup());
                ShowHelp();
                return false;
            }

            Destinations = args[2..];

            // The target word is checked only after the length check above, so "increment patch"
            // with nothing else reports missing destinations rather than a target problem.
            switch (args[1])
            {
                case "patch":
                    Target = IncrementTarget.Patch;
                    break;
                case "minor":
                    Target = IncrementTarget.Minor;
                    break;
                case "major":
                    Target = IncrementTarget.Major;
                    break;
                default:
                    Target = (IncrementTarget)(-1);
                    break;
            }

            if (Target == (IncrementTarget)(-1))
            {
                ShowError(Exceptions.could_not_parse_target.EscapeMarkup(), args[1].EscapeMarkup());
                ShowHelp();
                return false;
            }
        }

        // Everything from the first dash-prefixed argument onward is treated as flags, even a
        // later word without a dash. In "overwrite ./a -v ./b", "./b" becomes a value of "-v", not
        // a destination. If the dash argument comes first, Destinations ends up empty while
        // ReadArgs still returns true.
        var firstFlag = Destinations.FirstOrDefault(x => x.StartsWith('-'));
        if (firstFlag != null)
        {
            Flags = ReadFlags(Destinations.SkipWhile(x => x != firstFlag).ToArray());
            Destinations = Destinations.TakeWhile(x => x != firstFlag).ToArray();
            // Both spellings switch on the extra console output that Main and the upload stage
            // print.
            Verbose = Flags.ContainsKey("--verbose") || Flags.ContainsKey("-v");
        }

        return true;
    }

    /// <summary>
    /// Expects flags[0] to start with '-'. ReadArgs guarantees this by slicing from the first such
    /// argument. Example: ["-v", "--delta", "2"] stores "-v" -&gt; [] when "--delta" is seen, then
    /// "--delta" -&gt; ["2"] after the loop.
    /// </summary>
    private static Dictionary<string, string[]> ReadFlags(string[] flags)
    {
        Dictionary<string, string[]> parsedFlags = [];
        List<string> parsedValues = [];

        string currentFlag = flags[0];
        // The branch only covers the one-flag case; the assignment after the loop would give the
        // same empty entry anyway.
        if (flags.Length == 1)
        {
            parsedFlags[currentFlag] = [];
        }

        foreach (string flag in flags.Skip(1))
        {
            if (flag.StartsWith('-'))
            {
                // A repeated flag overwrites its earlier entry, so in "--delta 1 --delta 3" only
                // ["3"] survives.
                parsedFlags[currentFlag] = [.. parsedValues];
                parsedValues = [];

                currentFlag = flag;
            }
            else
            {
                parsedValues.Add(flag);
            }
        }

        parsedFlags[currentFlag] = [.. parsedValues];

        return parsedFlags;
    }

    public static async Task Main(string[] args)
    {
        // A parse failure ends the run before the project file is touched.
        if (!ReadArgs(args))
        {
            return;
        }

        // The handler leaves eventArgs.Cancel false, so the process still ends after Ctrl+C.
        // Before it ends, every undo callback registered so far runs.
        Console.CancelKeyPress += (object? sender, ConsoleCancelEventArgs eventArgs) =>
        {
            RestoreActions.ForEach(x => x());
        };

        // These locals are captured by the stage lambdas: packageId and version name the uploaded
        // file, and destinationsProcessed decides the final message.
        var packageId = "";
        var version = "";
        var destinationsProcessed = 0;

        try
        {
            // Prepare project file
            if (AnsiConsole.Status().Spinner(Spinner.Known.Dots).Start("Preparing project",
                    ctx =>
                    {
                        ctx.Status = "Locating project file";
                        // Nothing has been backed up yet at this point, so a load failure needs no
                        // restore.
                        if (!ProjectFile.TryLoad(Environment.CurrentDirectory, out var projectFile, out var errorMessage))
                        {
                            ShowError(errorMessage.EscapeMarkup());
                            return false;
                        }

                        // The id is read before any edits; the version is read later, after a
                        // possible bump.
                        packageId = projectFile.GetPackageId();

                        try
                        {
                            // The restore callback is registered right after the backup, so every
                            // later failure can put the original file back.
                            projectFile.Backup();
                            RestoreActions.Add(() =>
                            {
                                projectFile.Restore();
                                AnsiConsole.MarkupLine("[yellow]Restored project file from backup.[/]");
                            });
                            if (Verbose)
                            {
                                AnsiConsole.WriteLine($"Created project file backup at {projectFile.GetDefaultBackupLocation()}");
                            }

                            ctx.Status = "Repairing project file";
                            // --skip-repair bypasses TryRepair entirely. A failed repair restores
                            // only the project file, because nothing else has been registered yet.
                            if (!Flags.ContainsKey("--skip-repair"))
                            {
                                if (!projectFile.TryRepair(out var repairErrorMessage))
                                {
                                    ShowError(repairErrorMessage.EscapeMarkup());
                                    projectFile.Restore();
                                    return false;
                                }
                            }

                            // --simulate leaves the version unchanged even in increment mode, and
                            // it also skips the hoisting step below.
                            if (Mode == Mode.Increment && !Flags.ContainsKey("--simulate"))
                            {
                                // Without --delta each increment adds one, e.g. patch on 1.2.3
                                // gives 1.2.4.
                                var delta = 1;

                                if (Flags.TryGetValue("--delta", out var parameters))
                                {
                                    // --delta takes exactly one value; "--delta" alone or "--delta
                                    // 1 2" fails here before anything is written.
                                    if (parameters.Length != 1)
                                    {
                                        ShowError(
                                            Exceptions.flag_parameter_length_incorrect.EscapeMarkup(), "--delta", 1, parameters.Length);
                                        projectFile.Restore();
                                        ShowHelp();
                                        return false;
                                    }

                                    if (!int.TryParse(parameters[0], out delta))
                                    {
                                        ShowError(
                                            Exceptions.flag_parameter_type_incorrect.EscapeMarkup(), "--delta", 0, "Int32", parameters[0]);
                                        projectFile.Restore();
                                        ShowHelp();
                                        return false;
                                    }
                                }

                                ctx.Status = "Updating version";
                                var originalVersion = projectFile.GetVersion();
                                // Target is non-null here, because ReadArgs always sets it in
                                // increment mode. ChangeVersion throws on a malformed version, and
                                // the catch below then replays the restore list.
                                var newVersion = ChangeVersion(originalVersion, delta, Target.GetValueOrDefault());
                                projectFile.SetVersion(newVersion);
                            }
                        }
                        catch (Exception ex)
                        {
                            ShowError(Exceptions.generic_error.EscapeMarkup(), ex.ToString().EscapeMarkup());
                            RestoreActions.ForEach(x => x());
                            return false;
                        }

                        // Read after the optional bump, so the upload file name and the final
                        // example show the new version.
                        version = projectFile.GetVersion();

                        if (!Flags.ContainsKey("--simulate"))
                        {
                            try
                            {
                                // Direct packages get PrivateAssets All, so consumers of the
                                // packed package do not inherit them. Entries already marked
                                // transitive are removed, and the walk below re-adds them from the
                                // referenced projects.
                                var allPackages = projectFile.GetPackageReferences();
                                foreach (var item in allPackages.Where(x => !projectFile.IsTransitive(x)))
                                {
                                    projectFile.SetPrivateAssets(item, PrivateAssetsValue.All);
                                }

                                foreach (var item in allPackages.Where(x => projectFile.IsTransitive(x)))
                                {
                                    projectFile.RemovePackage(item);
                                }

                                var projectReferences = projectFile.GetProjectReferences();
                                HashSet<string> processedReferences = [.. projectReferences.Select(x => x.Include)];
                                // This is a breadth-first walk over the project-reference graph.
                                // processedReferences keys on the raw Include string, so two
                                // different relative paths to the same project are each visited
                                // once. A reference is marked when it is queued, so a project that
                                // two others reference is queued once.
                                Queue<Item> projectsToProcess = new(projectReferences);
                                while (projectsToProcess.Count > 0)
                                {
                                    var item = projectsToProcess.Dequeue();

                                    if (Verbose)
                                    {
                                        AnsiConsole.WriteLine($"Processing project reference {item.Include} out of {processedReferences.Count} so far");
                                    }

                                    // Each reference is marked PrivateAssets All in the root
                                    // project file before its own packages are hoisted.
                                    projectFile.SetPrivateAssets(item, PrivateAssetsValue.All);
                                    var projectPath = projectFile.GetAbsoluteIncludePath(item);

                                    // A reference that cannot be loaded aborts the whole stage and
                                    // replays the restore list; Save is never reached.
                                    if (!ProjectFile.TryLoad(projectPath, out var referencedProjectFile, out var loadErrorMessage))
                                    {
                                        ShowError(loadErrorMessage.EscapeMarkup());
                                        RestoreActions.ForEach(x => x());
                                        return false;
                                    }

                                    foreach (var x in referencedProjectFile.GetPackageReferences())
                                    {
                                        if (Verbose)
                                        {
                                            AnsiConsole.WriteLine($"Hoisting package {x.Include} from {projectPath}");
                                        }

                                        // A hoisted package is marked transitive with
                                        // PrivateAssets None, so it stays visible to consumers of
                                        // the package. The marker lets the next run remove it
                                        // before hoisting again.
                                        var newPackage = projectFile.AddPackage(x);
                                        projectFile.SetTransitive(newPackage, true);
                                        projectFile.SetPrivateAssets(newPackage, PrivateAssetsValue.None);

                                        // This change is made only to the in-memory copy of the
                                        // referenced project, which is never saved here.
                                        referencedProjectFile.SetPrivateAssets(x, PrivateAssetsValue.All);
                                    }

                                    foreach (var x in referencedProjectFile.GetProjectReferences())
                                    {
                                        if (processedReferences.Add(x.Include))
                                        {
                                            projectsToProcess.Enqueue(x);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ShowError(Exceptions.generic_error.EscapeMarkup(), ex.ToString().EscapeMarkup());
                                RestoreActions.ForEach(x => x());
                                return false;
                            }
                        }

                        // All edits reach disk only here. Each early return above leaves the file
                        // unsaved, and those paths also call Restore.
                        projectFile.Save();

                        return true;
                    }) == false)
            {
                return;
            }

            // Create package
            string outDir = Path.GetRandomFileName();
            RestoreActions.Add(() =>
            {
                try
                {
                    // The existence check keeps this callback harmless when the finally block
                    // below has already deleted the folder.
                    if (!Directory.Exists(outDir))
                    {
                        return;
                    }

                    Directory.Delete(outDir, true);
                    AnsiConsole.MarkupLine("[yellow]Cleaned up temporary directory[/]");
                }
                catch (Exception ex)
                {
                    ShowError(Exceptions.failed_to_clean_up.EscapeMarkup(), outDir.EscapeMarkup(), ex.ToString().EscapeMarkup());
                }
            });

            var processError = "";
            var exitCode = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Creating package with 'dotnet pack' ", async ctx =>
                {
                    // Both output streams are redirected so their lines can be watched; standard
                    // input is not redirected.
                    ProcessStartInfo startInfo = new()
                    {
                        FileName = "dotnet",
                        Arguments = $"pack -o {outDir}",
                        WorkingDirectory = Environment.CurrentDirectory,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };

                    // Process.Start can return null. In that case no handlers are attached, the
                    // wait completes at once, and the exit code becomes -1.
                    var packProcess = Process.Start(startInfo);
                    var cts = new CancellationTokenSource();
                    var errLines = new StringBuilder();

                    if (packProcess != null)
                    {
                        packProcess.ErrorDataReceived += (object sender, DataReceivedEventArgs eventArgs) =>
                        {
                            // Null marks the end of the stream, not output.
                            if (eventArgs.Data == null) return;
                            // Any line on standard error cancels the wait, and the process is then
                            // killed. The text is also kept for the error report.
                            cts.Cancel();
                            if (Verbose)
                            {
                                AnsiConsole.WriteLine(eventArgs.Data);
                            }

                            errLines.Append(eventArgs.Data);
                        };
                    }

                    var success = false;
                    if (packProcess != null)
                    {
                        packProcess.OutputDataReceived += (object sender, DataReceivedEventArgs eventArgs) =>
                        {
                            // A "press any key" prompt would leave pack waiting for input it
                            // cannot get, so the wait is cancelled and the process is killed
                            // instead.
                            if (eventArgs.Data?.ToLower().Contains("press any key") ?? false)
                            {
                                cts.Cancel();
                            }

                            if (Verbose && eventArgs.Data != null)
                            {
                                AnsiConsole.WriteLine(eventArgs.Data);
                            }

                            // Success is detected from dotnet's output line naming a package
                            // inside outDir. Both sides are lowercased.
                            if (eventArgs.Data?.ToLower().Contains($"successfully created package '{Path.GetFullPath(outDir).ToLower()}") ?? false)
                            {
                                AnsiConsole.MarkupLine($"[bold]{eventArgs.Data}[/]");
                                // Written from the output event thread and read only after the
                                // process has exited or been killed.
                                success = true;
                            }
                        };
                    }

                    packProcess?.BeginOutputReadLine();
                    packProcess?.BeginErrorReadLine();

                    try
                    {
                        // A cancelled token makes WaitForExitAsync throw TaskCanceledException,
                        // which leads to the kill branch below.
                        await (packProcess?.WaitForExitAsync(cts.Token) ?? Task.CompletedTask);
                    }
                    catch (TaskCanceledException)
                    {
                        packProcess?.Kill();
                        // Kill does not wait, and the exit code is read only after the exit.
                        packProcess?.WaitForExit();
                    }

                    processError = errLines.ToString();

                    // A run that printed the success line reports 0 even if stderr then got it
                    // killed. Otherwise the real exit code is used, or -1 if no process started.
                    return success ? 0 : packProcess?.ExitCode ?? -1;
                });

            // Non-zero means pack failed. The stderr text is shown, the restore list is replayed,
            // and Main returns without the final summary.
            if (exitCode != 0)
            {
                ShowError(processError.EscapeMarkup());
                ShowError(Exceptions.dotnet_pack_failure.EscapeMarkup(), exitCode);
                RestoreActions.ForEach(x => x());
                return;
            }

            if (Verbose)
            {
                AnsiConsole.MarkupLine("Successfully created package with exit code [green]{0}[/]. Processing destinations.", exitCode);
            }

            // Only the first .nupkg that GetFiles returns in the output folder is uploaded.
            var package = Directory.GetFiles(outDir, "*.nupkg").FirstOrDefault();
            if (package == null)
            {
                ShowError(Exceptions.generic_error.EscapeMarkup());
                RestoreActions.ForEach(x => x());
                return;
            }

            // The package is read once into memory and shared read-only by all parallel uploads.
            // Its length sets the maximum of every progress bar.
            var inMemory = await File.ReadAllBytesAsync(package);
            var size = new FileInfo(package).Length;

            try 
            {
                await AnsiConsole.Progress()
                    .AutoClear(true)
                    .HideCompleted(false)
                    .Columns(
                        new TaskDescriptionColumn(),
                        new ProgressBarColumn()
                            .RemainingStyle(Style.Parse("dim gray slowblink"))
                            .CompletedStyle(Style.Parse("green strikethrough"))
                            .FinishedStyle("green strikethrough"),
                        new DownloadedColumn(),
                        new RemainingTimeColumn(),
                        new TransferSpeedColumn())
                    .StartAsync(async ctx =>
                    {
                    // Process destinations
                    await Parallel.ForEachAsync(Destinations, new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount }, async (dest, ct) =>
                    {
                        // At most Environment.ProcessorCount destinations run at once; with 4
                        // cores and 6 destinations, two wait for a free slot.
                        if (Verbose)
                        {
                            ctx.LogMarkupLine($"Starting transfer to destination {dest}");
                        }

                        // Destinations are handled in parallel. An invalid, unsupported or
                        // failing destination is logged and skipped; it does not abort the others.
                        var destination = DestinationExtensions.ParseDestination(dest);
                        if (destination == null)
                        {
                            ctx.LogMarkupLine(Exceptions.destination_invalid, dest.EscapeMarkup());
                            return;
                        }

                        try
                        {
                            if (destination is FileDestination fileDestination)
                            {
                                // FileMode.Create truncates an existing file with the same name,
                                // so publishing the same version twice replaces the earlier
                                // package.
                                using var writeStream = new FileStream(
                                    Path.Combine(
                                       fileDestination.AsPath(packageId, version), $"{packageId}.{version}.nupkg"),
                                    new FileStreamOptions()
                                    {
                                        Access = FileAccess.Write,
                                        Mode = FileMode.Create,
                                        Options = FileOptions.Asynchronous,
                                    });

                                var task = ctx.AddTask(dest, maxValue: size);
                                // Each chunk advances the bar by its own length, so the last,
                                // shorter chunk stops the count at size.
                                const int chunkSize = 1 << 15;
                                // With 32768-byte chunks, a 100000-byte package is written as
                                // three full chunks (98304 bytes) and one of 1696 bytes.
                                await inMemory.Chunk(chunkSize).ForEachAsync(async buffer =>
                                {
                                    await writeStream.WriteAsync(buffer);
                                    task.Increment(buffer.Length);
                                });
                            }
                            else if (destination is SshDestination sshDestination)
                            {
                                var connection = sshDestination.AsConnectionInfo();

                                // A key file takes priority over any password in the destination.
                                // The flag must carry exactly one existing path; otherwise this
                                // destination is dropped without counting.
                                if (Flags.TryGetValue("--ssh-keyfile", out var keyfiles))
                                {
                                    if (keyfiles.Length != 1)
                                    {
                                        ShowError(Exceptions.flag_parameter_length_incorrect.EscapeMarkup(), "--ssh-keyfile", 1, keyfiles.Length);
                                        return;
                                    }

                                    if (!File.Exists(keyfiles[0]))
                                    {
                                        ShowError(Exceptions.no_such_file.EscapeMarkup(), keyfiles[0]);
                                        return;
                                    }

                                    connection.AuthenticationMethods.Add(new PrivateKeyAuthenticationMethod(sshDestination.Username, new PrivateKeyFile(keyfiles[0])));
                                }
                                else
                                {
                                    // Without a key file the destination must carry a password, or
                                    // no authentication method is added and the destination is
                                    // skipped.
                                    if (sshDestination.Password == null)
                                    {
                                        ShowError(Exceptions.ssh_and_no_authentication.EscapeMarkup());
                                        return;
                                    }

                                    connection.AuthenticationMethods.Add(new PasswordAuthenticationMethod(sshDestination.Username, sshDestination.Password));
                                }

                                using var ssh = new SshClient(connection);
                                ssh.Connect();

                                // The remote part is appended straight after the home folder, so a
                                // user "deploy" with remote "/pkgs" gives "/home/deploy/pkgs".
                                var remotePath = "/home/" + sshDestination.Username + sshDestination.Remote;
                                // Wraps the path in single quotes for the remote shell, turning
                                // each ' into '\'' . For example, /home/u/it's becomes
                                // '/home/u/it'\''s'.
                                var quotedPath = "'" + remotePath.Replace("'", "'\\''") + "'";
                                // The directory is created over a shell command before SFTP opens
                                // the file. SFTP gets the unquoted path, because it does not go
                                // through a shell.
                                ssh.CreateCommand($"test -d {quotedPath} || mkdir -p {quotedPath}").Execute();

                                using var sftp = new SftpClient(connection);
                                sftp.Connect();

                                using var writeStream = sftp.Open(remotePath + $"/{packageId}.{version}.nupkg", FileMode.Create, FileAccess.Write);

                                var task = ctx.AddTask(dest, maxValue: size);
                                // SFTP writes use 16384-byte chunks, half the size used for local
                                // files.
                                const int chunkSize = 1 << 14;
                                await inMemory.Chunk(chunkSize).ForEachAsync(async buffer =>
                                {
                                    await writeStream.WriteAsync(buffer);
                                    task.Increment(buffer.Length);
                                });

                                // The remote file is closed before the SFTP and SSH sessions end.
                                // The using declarations then dispose the already-closed objects.
                                writeStream.Close();
                                sftp.Disconnect();
                                ssh.Disconnect();
                            }
                            else
                            {
                                ctx.LogMarkupLine(Exceptions.destination_type_not_supported, dest.EscapeMarkup());
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is logged, not the stack trace; the
                            // destination is then left uncounted.
                            ctx.LogMarkupLine(Exceptions.generic_error, $"{dest}: {ex.Message}".EscapeMarkup());
                            return;
                        }

                        // The count only rises when a destination reaches this point; every skip
                        // or failure above returns before it.
                        destinationsProcessed++;

                        if (Verbose)
                        {
                            ctx.LogMarkupLine(Exceptions.destination_successful, dest.EscapeMarkup());
                        }
                    });
                    });
            }
            finally 
            {
                try
                {
                    // The temporary folder is deleted whether or not the uploads succeeded. A
                    // failed delete is reported but does not stop the run.
                    Directory.Delete(outDir, true);
                }
                catch (Exception ex)
                {
                    ShowError(Exceptions.failed_to_clean_up.EscapeMarkup(), outDir.EscapeMarkup(), ex.ToString().EscapeMarkup());
                }
            }
        }
        catch (Exception ex)
        {
            // An exception that escapes any stage ends up here and replays every undo callback
            // registered so far.
            ShowError(Exceptions.generic_error.EscapeMarkup(), ex.ToString().EscapeMarkup());
            RestoreActions.ForEach(x => x());
        }

        // Reached only after the upload stage or the outer catch. The earlier returns in Main skip
        // this check.
        if (destinationsProcessed == 0)
        {
            AnsiConsole.MarkupLine("[bold red]No destinations were processed. Reverting changes to project file.[/]");
            RestoreActions.ForEach(x => x());
        }
        else
        {
            AnsiConsole.MarkupLine("Completed processing of all destinations.");
            // The template is escaped before formatting, so the angle brackets and quotes print as
            // literal text.
            AnsiConsole.MarkupLine("Example usage:\n\t <PackageReference Include=\"{0}\" Version=\"{1}\" />".EscapeMarkup(), packageId, version);
        }
    }

    /// <summary>
    /// Example: "1.4.7-beta" with target Minor and delta 2 splits into ["1", "4", "7-beta"], keeps
    /// "-beta", and bumps [1, 4, 7] to [1, 6, 0], giving "1.6.0-beta".
    /// </summary>
    private static string ChangeVersion(string version, int delta, IncrementTarget target)
    {
        // Only the exact form X.Y.Z with an optional "-suffix" on the patch part is accepted.
        // Everything after the first '-' in that part is kept as the suffix, so "1.2.3-rc-1" keeps
        // "-rc-1".
        var parts = version.Split('.');
        if (parts.Length != 3)
        {
            throw new Exception(string.Format(Exceptions.version_string_not_formatted_correctly, version));
        }

        var suffix = "";
        if (parts[2].Contains('-'))
        {
            var patchAndSuffix = parts[2].Split('-', 2);
            parts[2] = patchAndSuffix[0];
            suffix = $"-{patchAndSuffix[1]}";
        }

        // Every part must parse as an int after the suffix is removed, so "v1.2.3" fails here.
        if (parts.Any(x => !int.TryParse(x, out _)))
        {
            throw new Exception(string.Format(Exceptions.version_string_not_formatted_correctly, version));
        }

        var ver = parts.Select(int.Parse).ToArray();

        switch (target)
        {
            // Major and minor bumps reset the lower parts, e.g. major on 2.5.9 with delta 1 gives
            // 3.0.0; a patch bump leaves them unchanged.
            case IncrementTarget.Major:
                ver[0] += delta;
                ver[1] = 0;
                ver[2] = 0;
                break;
            case IncrementTarget.Minor:
                ver[1] += delta;
                ver[2] = 0;
                break;
            case IncrementTarget.Patch:
                ver[2] += delta;
                break;
        }

        return $"{ver[0]}.{ver[1]}.{ver[2]}{suffix}";
    }

    private static void ShowError(string message, params object?[] args)
    {
        // The message is placed inside a bold red markup span, and args are filled into its
        // {0}-style placeholders. Callers escape the message first, so square brackets in it print
        // as text.
        AnsiConsole.MarkupLine("[bold red]" + message + "[/]", args);
    }

    private static void ShowHelp()
    {
        // The text is escaped because [patch|minor|major] and [flags] would otherwise be read as
        // markup tags rather than printed.
        AnsiConsole.Markup("Usage: publish overwrite|increment [patch|minor|major] destinations [flags]\n\t if mode: overwrite destinations [flags]\n\t if mode: increment patch|minor|major [flags]\n".EscapeMarkup());
    }
}
