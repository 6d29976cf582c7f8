using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;

internal static class Program
{
    const string Title = "JalsaTia Uninstaller";
    const string ResourceName = "JalsaTia_Uninstall.ps1";
    const string ChildFlag = "--elevated-child";

    // The PowerShell script drops its outcome here as KEY=VALUE lines.
    const string ResultVar = "JALSATIA_RESULT";

    // Work folders left behind by an interrupted run are swept once they are an hour
    // old - old enough that no run going on right now is still using them.
    const int SweepOlderThanHours = 1;

    static int Main(string[] argv)
    {
        // Setting console properties throws when there is no real console, for example when output
        // is redirected. These are cosmetic, so failures are ignored.
        try { Console.Title = Title; } catch { }
        try { Console.BufferHeight = 3000; } catch { }

        var elevatedChild = false;
        var scriptArgs = new List<string>();
        foreach (var a in argv) {
            // The flag is consumed here and never forwarded to the script.
            if (string.Equals(a, ChildFlag, StringComparison.OrdinalIgnoreCase)) { elevatedChild = true; continue; }
            // Help wins wherever it appears, and nothing is run.
            if (a == "/?" || a == "-?" || string.Equals(a, "--help", StringComparison.OrdinalIgnoreCase)) {
                Usage();
                return 0;
            }
            scriptArgs.Add(a);
        }

        // Arguments given directly skip the menu and run straight away.
        if (!elevatedChild && scriptArgs.Count > 0)
            return Run(scriptArgs);

        // Otherwise show the menu. An elevated copy first runs the choice it was
        // handed, then keeps any further menu visits inside the window that now
        // runs with administrator rights.
        return MenuLoop(elevatedChild ? scriptArgs.ToArray() : null);
    }

    // Shows the menu, asks for administrator rights the moment an uninstall is chosen,
    // runs it, then reports what the drive search found and offers the next step.
    static int MenuLoop(string[] pending)
    {
        var code = 0;
        var firstVisit = true;    // the banner belongs to the first screen only
        string[] followUpPick = null; // the next run, picked from a follow-up offer
        while (true) {
            string[] choice;
            bool confirm = true;    // false for a choice handed over by the elevated copy
            // A handed-over choice is used once and skips the elevation check. The copy was
            // already started elevated for exactly this choice.
            if (pending != null) { choice = pending; pending = null; confirm = false; }
            else if (followUpPick != null) { choice = followUpPick; followUpPick = null; }
            else {
                choice = Menu(firstVisit);
                firstVisit = false;
                if (choice == null) return code;
            }

            if (confirm && !IsPreview(choice) && !IsElevated()) {
                // No prompt at all for a preview - it changes nothing, so there is nothing to elevate.
                if (IsAdministratorsMember()) {
                    // Ask for elevation; the elevated copy takes over from here.
                    if (Relaunch(choice)) return code;
                    Console.WriteLine();
                    Console.WriteLine("  Administrator permission was declined.");
                    if (!YesNo("  Continue without it? Everything installed for your account is still removed"))
                        continue;
                }
                else {
                    Console.WriteLine();
                    Console.WriteLine("  Note: you are not an administrator on this computer.");
                    Console.WriteLine("  Everything JalsaTia installed for your account will be removed. Machine-wide");
                    Console.WriteLine("  leftovers (the JalsaTiaSvc service, HKEY_CLASSES_ROOT, %ProgramData%\\JalsaTia)");
                    Console.WriteLine("  will be listed as FAILED for an administrator to finish off.");
                }
            }

            RunResult res;
            code = Run(new List<string>(choice), out res);

            // This also covers a launch failure (2), not only items the script reported as failed.
            if (code != 0 && !IsElevated()) {
                Console.WriteLine();
                Console.WriteLine("  Some items could not be removed. If they are the machine-wide ones, an administrator");
                Console.WriteLine("  can run this same program again to clear them - what has already gone stays gone.");
            }

            followUpPick = FollowUp(choice, res);
        }
    }

    static string[] FollowUp(string[] ranWith, RunResult res)
    {
        // A run that ended before reporting, or that failed to launch, gets no follow-up offer.
        if (res == null || !res.Reported) return null; // the script did not report one - keep to the exit code
        var preview = IsPreview(ranWith);

        if (!res.Found) {
            // Report only - there is nothing here to delete either way.
            Console.WriteLine();
            if (res.Searched)
                Console.WriteLine("  That searched every drive and found nothing.");
            else
                Console.WriteLine("  Nothing was found (the drive search was skipped with -NoSearch).");
            Console.WriteLine("  JalsaTia is not installed for this Windows account.");
            return null;
        }

        if (preview) {
            Console.WriteLine();
            Console.WriteLine("  That was a preview - nothing above was changed.");
            if (res.Searched)
                Console.WriteLine("  Uninstalling repeats the drive search, so it takes about as long again.");
            Console.WriteLine();
            // An empty argument list is the same plain uninstall as menu choice 1. It goes back
            // through the loop with confirm set, so elevation is still asked for before it runs.
            return YesNo("  Remove all of it now?") ? new string[0] : null;
        }

        // It ran: point at the synced documents - the only thing that is never deleted.
        if (res.Data.Count > 0) {
            Console.WriteLine();
            Console.WriteLine(res.Data.Count == 1
                ? "  Your documents were left in place, here:"
                : "  Your documents were left in place, in these folders:");
            foreach (var d in res.Data) Console.WriteLine("      " + d);
            // Deliberately no delete: say what is there and hand the folder over.
            Console.WriteLine();
            Console.WriteLine("  Delete them yourself if you no longer want them - nothing else will.");
            if (YesNo(res.Data.Count == 1
                    ? "  Open that folder in File Explorer now?"
                    : "  Open those folders in File Explorer now?"))
                foreach (var d in res.Data) OpenFolder(d);
        }
        return null;
    }

    static void OpenFolder(string path)
    {
        try {
            // The path is quoted so that folders with spaces open as one argument.
            var psi = new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true };
            Process.Start(psi);
        } catch (Exception ex) {
            Console.WriteLine("  Could not open " + path + ": " + ex.Message);
        }
    }

    static bool IsPreview(string[] args)
    {
        foreach (var a in args) if (string.Equals(a, "-WhatIf", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // A bad key press gets the same prompt again rather than ending the program.
    // 1 and 2 return straight away; a key that is not one of them simply asks again.
    // Returns null to quit.
    static string[] Menu(bool withBanner)
    {
        Console.WriteLine();
        if (withBanner) {
            Console.WriteLine("  JalsaTia Uninstaller");
            // The underline length follows Title, so it matches the heading as long as Title keeps
            // the same text.
            Console.WriteLine("  " + new string('=', Title.Length));
            Console.WriteLine();
            Console.WriteLine("  Removes the JalsaTia application from this computer, whichever installer put it");
            Console.WriteLine("  there, along with its saved sign-ins and its local database.");
            Console.WriteLine();
            Console.WriteLine("  Your synced documents are NOT deleted. It tells you where they are when it finishes.");
        }
        else {
            Console.WriteLine("  " + new string('-', 78));
            Console.WriteLine("  JalsaTia Uninstaller");
        }
        Console.WriteLine();
        Console.WriteLine("    1   Uninstall JalsaTia");
        Console.WriteLine("    2   Show what would be removed, and change nothing");
        Console.WriteLine("    Q   Quit");
        Console.WriteLine();
        Console.WriteLine("  Both look through every drive, which takes a few minutes.");
        Console.WriteLine();

        while (true) {
            Console.Write("  Choose 1, 2 or Q: ");
            string s = Console.ReadLine();
            // A closed input stream returns null. Quitting here avoids prompting forever with
            // nothing to read.
            if (s == null) return null;
            switch (s.Trim().ToUpperInvariant()) {
                case "1": return new string[0];
                case "2": return new[] { "-WhatIf" };
                // An empty line quits, just like Q. Only other text asks again.
                case "Q": case "": return null;
            }
            // Anything else is not one of the three - ask again rather than
            // assuming a default somebody never chose.
        }
    }

    static bool YesNo(string prompt)
    {
        string r;
        do {
            Console.Write(prompt + " [y/n]: ");
            r = Console.ReadLine();
            // End of input counts as no.
            if (r == null) return false;
            r = r.Trim().ToUpperInvariant();
            if (r == "Y" || r == "YES") return true;
        } while (r != "N" && r != "NO" && r != "");
        return false;
    }

    static void Usage()
    {
        Console.WriteLine();
        Console.WriteLine("  JalsaTia Uninstaller");
        Console.WriteLine();
        Console.WriteLine("  Double-click it, or pass arguments to skip the menu. Arguments go straight through");
        Console.WriteLine("  to the embedded JalsaTia_Uninstall.ps1:");
        Console.WriteLine();
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\"                            menu");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -WhatIf                 preview, change nothing");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes                    uninstall unattended");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -NoSearch          the same, no drive search");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -Product All       all three Rennono apps");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -Product Fusion    JalsaTia (DEMS) only");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -Product Drive,Accelerator");
        Console.WriteLine("        Drive = JalsaTia (CORE), Fusion = JalsaTia (DEMS),");
        Console.WriteLine("        Accelerator = Rennono Accelerator (CORE)");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -KeepSessions           leave sign-ins in place");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -SearchPath D:\\         search D: only");
        Console.WriteLine();
        Console.WriteLine("  Every run searches every fixed drive unless -NoSearch says otherwise, and nothing");
        Console.WriteLine("  is removed until the word \"delete\" is typed - so an unattended run needs -Yes.");
        Console.WriteLine("  With arguments it never prompts for elevation and never pauses, so run it from an");
        Console.WriteLine("  already-elevated shell when deploying. Exit code 1 means something could not be");
        Console.WriteLine("  removed. Every run writes a log to %TEMP%.");
        Console.WriteLine();
    }

    // ---------------------------------------------------------------- running

    static int Run(List<string> scriptArgs)
    {
        RunResult ignored;
        return Run(scriptArgs, out ignored);
    }

    // Extracts the embedded script, runs it in this console, and hands back the exit
    // code; a launch failure comes back as 2. A result the script did not write comes
    // back empty rather than as an error.
    static int Run(List<string> scriptArgs, out RunResult result)
    {
        result = new RunResult();
        SweepOldWorkFolders();

        // This prefix must match the sweep pattern in SweepOldWorkFolders. The log name uses a
        // different prefix and is a file, so the sweep never touches logs.
        var work = Path.Combine(Path.GetTempPath(), "JalsaTiaUninstall_" + Guid.NewGuid().ToString("N"));
        // Timestamped, so a log from an earlier run is never mistaken for new output.
        var logFile = Path.Combine(Path.GetTempPath(), "JalsaTia_Uninstall_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
        try {
            Directory.CreateDirectory(work);
            var script = Path.Combine(work, ResourceName);
            using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)) {
                // A null stream means no resource matched this exact name.
                if (res == null) throw new InvalidOperationException("The embedded uninstall script is missing from this executable.");
                using (var f = File.Create(script)) res.CopyTo(f);
            }
            var runner = Path.Combine(work, "run.ps1");
            // The BOM makes Windows PowerShell read the runner as UTF-8. Without it, non-ASCII
            // characters in the temp or script paths are read in the ANSI code page.
            File.WriteAllText(runner, Runner(script, logFile, scriptArgs), new UTF8Encoding(true));
            var resultFile = Path.Combine(work, "result.txt");

            var psi = new ProcessStartInfo(PowerShellExe()) {
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + runner + "\"",
                UseShellExecute = false
            };
            // The script is handed the result file path through this variable rather than an
            // argument, so user arguments pass through untouched. UseShellExecute must stay false
            // for EnvironmentVariables to apply; it also keeps the script in this same console
            // window.
            psi.EnvironmentVariables[ResultVar] = resultFile;
            int code;
            using (var p = Process.Start(psi)) {
                p.WaitForExit();
                code = p.ExitCode;
            }
            ReadResult(resultFile, result);
            return code;
        } catch (Exception e) {
            Console.WriteLine();
            Console.WriteLine("  Could not start the uninstaller: " + e.Message);
            // A launch failure returns 2, which keeps it distinct from the script's own exit code
            // 1 for items it could not remove.
            return 2;
        } finally {
            // This removes the extracted script, the runner and the result file. ReadResult has
            // already run by now, because the finally block runs after the return value is
            // computed.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
    }

    // A what-was-found report kept for longer than the run that wrote it.
    sealed class RunResult
    {
        public bool Reported;
        public bool Found;
        public bool Searched;
        public List<string> Data = new List<string>();
    }

    static void ReadResult(string path, RunResult res)
    {
        try {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path)) {
                int eq = line.IndexOf('=');
                // Lines with no '=' or with an empty key are skipped.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                var val = line.Substring(eq + 1).Trim();
                // Only a Found line marks the result as reported. A file with just Searched or
                // Data lines leaves Reported false, and FollowUp then says nothing. Any value
                // other than "1", such as "true", counts as not found.
                if (string.Equals(key, "Found", StringComparison.OrdinalIgnoreCase)) { res.Found = val == "1"; res.Reported = true; }
                else if (string.Equals(key, "Searched", StringComparison.OrdinalIgnoreCase)) res.Searched = val == "1";
                else if (string.Equals(key, "Data", StringComparison.OrdinalIgnoreCase) && val.Length > 0) res.Data.Add(val);
            }
        } catch { } // keep whatever was read so far
    }

    // A run that was cancelled never reaches the cleanup above - and nothing else
    // clears %TEMP%.
    static void SweepOldWorkFolders()
    {
        try {
            var temp = Path.GetTempPath();
            // Compared against GetCreationTimeUtc, so local time-zone shifts cannot move the
            // cutoff.
            var cutoff = DateTime.UtcNow.AddHours(-SweepOlderThanHours);
            foreach (var d in Directory.GetDirectories(temp, "JalsaTiaUninstall_*")) {
                // Each folder is caught separately, so one locked folder does not stop the rest
                // from being swept.
                try { if (Directory.GetCreationTimeUtc(d) < cutoff) Directory.Delete(d, true); } catch { }
            }
        } catch { }
    }

    // PowerShell already converts a native command's failure into its own exit code;
    // this makes sure a script that ends without ever touching $LASTEXITCODE still
    // reports one. The log is a transcript of the whole run.
    static string Runner(string script, string log, List<string> scriptArgs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine("try { Start-Transcript -Path '" + Lit(log) + "' -Force | Out-Null } catch { }");
        // Reset first, so a stale exit code from the transcript or profile setup is never reported
        // as the script's own.
        sb.AppendLine("$global:LASTEXITCODE = 0");
        var parts = new List<string>();
        foreach (var a in scriptArgs) parts.Add(PsArg(a));
        sb.AppendLine("& '" + Lit(script) + "' " + string.Join(" ", parts.ToArray()));
        sb.AppendLine("$code = $LASTEXITCODE");
        // $LASTEXITCODE can still be null here, and exit $null would not give a reliable code, so
        // null is treated as success.
        sb.AppendLine("if ($null -eq $code) { $code = 0 }");
        sb.AppendLine("try { Stop-Transcript | Out-Null } catch { }");
        sb.AppendLine("Write-Host ''");
        sb.AppendLine("Write-Host 'Log of this run: " + Lit(log) + "' -ForegroundColor DarkGray");
        sb.AppendLine("exit $code");
        return sb.ToString();
    }

    /// <summary>
    /// Doubling single quotes is the escape inside a PowerShell single-quoted literal: O'Brien
    /// becomes O''Brien.
    /// </summary>
    static string Lit(string s) { return s.Replace("'", "''"); }

    // Switches pass through; values are single-quoted so paths with spaces survive.
    // A comma-separated list becomes a list of quoted items, so
    // "-Product Drive,Accelerator" still reaches the script as two values.
    static string PsArg(string a)
    {
        if (a.Length == 0) return "''";
        // A switch is a dash followed only by letters or digits and passes through bare, so "-Yes"
        // stays -Yes and "-5" also passes bare. "-" alone or "-a:b" goes through the quoting below
        // instead.
        if (a[0] == '-' && IsSwitchName(a)) return a;
        var parts = new List<string>();
        // Empty items are dropped: "Drive,,Accelerator" becomes 'Drive','Accelerator', and ","
        // alone becomes ''.
        foreach (var p in a.Split(','))
            if (p.Length > 0) parts.Add("'" + Lit(p) + "'");
        if (parts.Count > 0) return string.Join(",", parts.ToArray());
        return "''";
    }

    static bool IsSwitchName(string a)
    {
        // A bare "-" is not a switch.
        if (a.Length < 2) return false;
        for (int i = 1; i < a.Length; i++)
            if (!char.IsLetterOrDigit(a[i])) return false;
        return true;
    }

    static string PowerShellExe()
    {
        // Same path on every supported Windows - never PATH order, which a tampered PATH could poison.
        var sys = Environment.SystemDirectory;
        // Off Windows (Mono) there is no system folder: PowerShell 7 from PATH stands in.
        if (string.IsNullOrEmpty(sys)) return "pwsh";
        return Path.Combine(sys, @"WindowsPowerShell\v1.0\powershell.exe");
    }

    // --------------------------------------------------------------- elevation

    static bool IsElevated()
    {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    // Whether the current token lists the Administrators group, which decides between
    // asking for elevation and explaining that an administrator has to finish off.
    // Claims, not Groups: before elevation UAC leaves the group deny-only, and Groups skips those.
    static bool IsAdministratorsMember()
    {
        try {
            // Matching on the SID string keeps the check independent of the localized group name.
            var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            using (var id = WindowsIdentity.GetCurrent())
                foreach (var claim in id.Claims)
                    if (claim.Value == sid.Value) return true;
        } catch { }
        return false;
    }

    // Relaunch elevated through the UAC consent dialog.
    // Declining it returns false and the caller stays put.
    static bool Relaunch(string[] scriptArgs)
    {
        string exe;
        // If the executable path cannot be read, this is handled the same way as a declined
        // prompt.
        try { exe = Process.GetCurrentProcess().MainModule.FileName; } catch { return false; }
        var sb = new StringBuilder(ChildFlag);
        // Arguments containing a space are wrapped in quotes so the elevated copy receives them as
        // single arguments. ChildFlag always comes first.
        foreach (var a in scriptArgs) sb.Append(' ').Append(a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a);
        var psi = new ProcessStartInfo(exe, sb.ToString()) { UseShellExecute = true, Verb = "runas" };
        Console.WriteLine();
        Console.WriteLine("  Asking for administrator permission...");
        // This returns as soon as the elevated copy starts, without waiting for it. The caller
        // then ends this process and leaves the run to the copy. Declining the consent dialog
        // throws Win32Exception.
        try { Process.Start(psi); return true; }
        catch (System.ComponentModel.Win32Exception) { return false; }
        catch (Exception) { return false; }
    }
}
