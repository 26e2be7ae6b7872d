/*
 * A command-line front end that turns each dash command into arguments for a helper executable,
 * IsoCmd.exe. The helper is stored in the assembly as a manifest resource and is extracted into an
 * "AVDM" folder under the machine-wide application data directory. Main checks the command and its
 * arguments and demands administrator rights for the driver-level commands. It then builds the
 * helper's argument string and runs the helper once with its output captured. Install and
 * uninstall are checked afterwards by running the helper again with "-print" through
 * CheckVirtualDriveExists, which reads a positive device count as proof the driver is present. The
 * helper must exist on disk before any of these runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;

class Program
{
    static void Main(string[] args)
    {
        // The command is matched in lower case, so "-HELP" and "-Add" work too; running with no
        // arguments shows help instead of failing on args[0].
        if (args.Length == 0 || args[0].ToLower() == "-help")
        {
            ShowHelp();
            return;
        }

        // Prepare standard AVDM extraction directory in Common AppData
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AVDM");
        // The folder must exist before ExtractResource, because a FileStream opened with
        // FileMode.Create does not create missing directories.
        if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);

        string isoCmdPath = Path.Combine(baseDir, "IsoCmd.exe");

        // Always extract IsoCmd.exe into the global base dir if it doesn't exist
        if (!File.Exists(isoCmdPath))
        {
            // Extraction happens only when the file is missing, so a copy already on disk is
            // reused; only -install overwrites it. If the resource is absent, no file is written,
            // and Process.Start later fails inside the try below.
            ExtractResource("AVDM.IsoCmd.exe", isoCmdPath);
        }

        string command = args[0].ToLower();
        string isoCmdArgs = "";
        string msgAction = "";

        // The rights check runs before argument validation, so a non-elevated "-setnum" with no
        // number reports the rights problem first.
        bool isAdmin = IsAdministrator();

        // Administrator rights are required only for install, uninstall and setnum
        if ((command == "-install" || command == "-uninstall" || command == "-setnum") && !isAdmin)
        {
            Console.WriteLine("This command must be run as Administrator!");
            return;
        }

        // Check if AVDM is installed before mounting
        if (command == "-add")
        {
            // Mounting is refused unless a probe run of the helper reports at least one device;
            // the probe needs the helper extracted above.
            if (!CheckVirtualDriveExists(isoCmdPath, baseDir))
            {
                Console.WriteLine("AVDM driver is not installed. Please run 'avdm -install' first.");
                return;
            }
        }

        switch (command)
        {
            case "-add":
                if (args.Length < 3)
                {
                    Console.WriteLine("Usage: avdm -add <drive:> <file.iso|isz> [password]");
                    return;
                }
                // Only the image path is wrapped in quotes, so it may contain spaces; the drive
                // and the optional password are passed on as typed. Example: -add X: "C:\My
                // Files\a.iso" pw gives: -mount X: "C:\My Files\a.iso" pw. Any arguments after the
                // fourth are ignored.
                isoCmdArgs = "-mount " + args[1] + " \"" + args[2] + "\"";
                if (args.Length >= 4) isoCmdArgs += " " + args[3];
                msgAction = "Mounting file " + args[2] + " to drive " + args[1] + " ...";
                break;

            case "-remove":
                if (args.Length < 2)
                {
                    Console.WriteLine("Usage: avdm -remove <drive:>");
                    return;
                }
                isoCmdArgs = "-eject " + args[1];
                msgAction = "Ejecting virtual drive " + args[1] + " ...";
                break;

            case "-list":
                // No msgAction is set, so only a blank line comes before the reformatted listing.
                isoCmdArgs = "-print";
                break;

            case "-setnum":
                if (args.Length < 2)
                {
                    Console.WriteLine("Usage: avdm -setnum <number>");
                    return;
                }
                isoCmdArgs = "-number " + args[1];
                msgAction = "Adjusting number of devices to " + args[1] + "... Restart your computer to apply the changes.";
                break;

            case "-changedrive":
                if (args.Length < 3)
                {
                    Console.WriteLine("Usage: avdm -changedrive <devno> <newletter:>");
                    return;
                }
                // The device number and new letter are passed through unchecked; the helper
                // decides whether they are valid.
                isoCmdArgs = "-change " + args[1] + " " + args[2];
                msgAction = "Changing device " + args[1] + " to new letter " + args[2] + " ...";
                break;

            case "-formats":
                ShowFormats();
                return;

            case "-docs":
                // The relative name is resolved against the process's current directory, not
                // baseDir.
                Process.Start("help.htm");
                return;

            case "-install":
                string sysFile = Path.Combine(baseDir, "ISODrive.sys");
                string sysFile64 = Path.Combine(baseDir, "ISODrv64.sys");
                // Both driver images are written on every install, overwriting any earlier copies,
                // and the helper is refreshed as well.
                ExtractResource("AVDM.ISODrive.sys", sysFile);
                ExtractResource("AVDM.ISODrv64.sys", sysFile64);
                ExtractResource("AVDM.IsoCmd.exe", isoCmdPath);

                isoCmdArgs = "-install";
                msgAction = "Installing AVDM driver ...";
                break;

            case "-uninstall":
                // The helper's verb for removing the driver is "-remove", which is not the same as
                // this tool's own -remove command; that one maps to "-eject".
                isoCmdArgs = "-remove";
                msgAction = "Uninstalling AVDM driver ...";
                break;

            default:
                Console.WriteLine("Unknown command: " + args[0]);
                return;
        }

        Console.WriteLine();
        if (!string.IsNullOrEmpty(msgAction)) Console.WriteLine(msgAction);

        try
        {
            Process p = new Process();
            p.StartInfo.FileName = isoCmdPath;
            p.StartInfo.Arguments = isoCmdArgs;
            p.StartInfo.WorkingDirectory = baseDir;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            // Standard output is read to its end before standard error, and both are read before
            // WaitForExit; the later checks depend on these full strings.
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();

            // For -list, -install and -uninstall the helper's error text is never shown; the
            // result is judged from the listing or from a fresh probe. Only the other commands
            // look at stderr.
            if (command == "-list")
            {
                ShowListOutput(output);
            }
            else if (command == "-install")
            {
                // Verify if install was successful
                bool installed = CheckVirtualDriveExists(isoCmdPath, baseDir);
                if (installed)
                    Console.WriteLine("Driver successfully installed and detected.");
                else
                    Console.WriteLine("Warning: Driver installed, but no virtual device detected.");
            }
            else if (command == "-uninstall")
            {
                // A device count of zero, output that cannot be parsed, or a failed probe all
                // count as uninstalled.
                bool isStillInstalled = CheckVirtualDriveExists(isoCmdPath, baseDir);
                if (!isStillInstalled)
                {
                    // After a confirmed uninstall the whole folder is deleted, including the
                    // helper, so the next run extracts it again; any failure during deletion is
                    // ignored.
                    Console.WriteLine("Driver successfully uninstalled.");
                    // Hapus direktori AVDM di Common AppData
                    try { Directory.Delete(baseDir, true); } catch { }
                }
                else
                {
                    Console.WriteLine("Warning: Uninstall executed, but virtual device still detected.");
                }
            }
            else
            {
                // Success is judged only by whether stderr is empty; the helper's exit code is
                // never read.
                if (string.IsNullOrEmpty(error))
                    Console.WriteLine("Operation completed successfully.");
                else
                    Console.WriteLine("Operation failed: " + error);
            }
        }
        catch (Exception ex)
        {
            // This catches failures to start or talk to the helper, for example when IsoCmd.exe
            // was never written.
            Console.WriteLine("Error running: " + ex.Message);
        }
    }

    static void ShowHelp()
    {
        Console.WriteLine();
        Console.WriteLine("┌───────────────────────────────────────────────┐");
        Console.WriteLine("│  AVDM (Apex Virtual Drive Manager)            │");
        Console.WriteLine("│  Copyright (c) 2012 Apex Project              │");
        Console.WriteLine("│  All Rights Reserved.                         │");
        Console.WriteLine("└───────────────────────────────────────────────┘");
        Console.WriteLine();
        Console.WriteLine(" USAGE:");
        Console.WriteLine("   avdm <command> [parameters]");
        Console.WriteLine();
        Console.WriteLine(" COMMANDS:");
        Console.WriteLine("   -add <drive:> <file> [password]");
        Console.WriteLine();
        Console.WriteLine("   -remove <drive:>  (Eject mounted virtual drive)");
        Console.WriteLine();
        Console.WriteLine("   -list             (List of active virtual drive)");
        Console.WriteLine();
        Console.WriteLine("   -setnum <number>  *Require administrator privileges");
        Console.WriteLine();
        Console.WriteLine("   -changedrive <devno> <letter:>");
        Console.WriteLine();
        Console.WriteLine("   -formats          (Show supported formats)");
        Console.WriteLine();
        Console.WriteLine("   -install          *Require administrator privileges");
        Console.WriteLine();
        Console.WriteLine("   -uninstall        *Require administrator privileges");
        Console.WriteLine();
        Console.WriteLine("   -help             (Show this help)");
        Console.WriteLine();
        Console.WriteLine("   -docs             (Complete user documentation)");
        Console.WriteLine();
    }

    static void ShowFormats()
    {
        Console.WriteLine();
        Console.WriteLine("┌───────────────────────────────────────────────┐");
        Console.WriteLine("│      Supported Virtual Image Formats          │");
        Console.WriteLine("└───────────────────────────────────────────────┘");
        Console.WriteLine();
        Console.WriteLine(" • Standard Formats:");
        Console.WriteLine("    ISO, BIN/CUE, IMG, IMA");
        Console.WriteLine("\n • Popular Burning Software Formats:");
        Console.WriteLine("    NRG (Nero), MDF/MDS (Alcohol), CCD/IMG/SUB (CloneCD),");
        Console.WriteLine("    BWT/BWI (BlindWrite), B5T/B5I, B6T/B6I");
        Console.WriteLine("\n • Compressed & Proprietary Formats:");
        Console.WriteLine("    ISZ (Compressed ISO, with password), DAA (PowerISO),");
        Console.WriteLine("    UIF (MagicISO)");
        Console.WriteLine("\n • Other Supported Formats:");
        Console.WriteLine("    HFS, DMG (Mac), C2D, VC4/000, LCD, PXI, GI");
        Console.WriteLine();
    }

    /// <summary>
    /// Empty helper output is taken to mean the driver is not installed. Otherwise the defaults "0"
    /// and "-" remain unless a "Number of Devices" line overrides them.
    /// </summary>
    static void ShowListOutput(string output)
    {
        if (!string.IsNullOrEmpty(output))
        {
            string driverVersion = "Unknown";
            string devNo = "0";
            string letters = "-";

            using (StringReader reader = new StringReader(output))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("ISODrive"))
                    {
                        int vIndex = line.IndexOf("V");
                        if (vIndex > 0) driverVersion = line.Substring(vIndex + 1).Trim();
                    }
                    else if (line.StartsWith("Number of Devices"))
                    {
                        // The line is split on commas. The text after '=' in the first piece
                        // becomes the count, and the text after '=' in the second piece becomes
                        // the letters. Example: "Number of Devices=2, Letters=[EF]" gives count
                        // "2" and letters "[EF]".
                        string[] parts = line.Split(new char[] { ',' });
                        int eqDev, eqLetters;
                        if (parts.Length > 0)
                        {
                            eqDev = parts[0].IndexOf('=');
                            if (eqDev > 0) devNo = parts[0].Substring(eqDev + 1).Trim();
                        }
                        if (parts.Length > 1)
                        {
                            eqLetters = parts[1].IndexOf('=');
                            if (eqLetters > 0) letters = parts[1].Substring(eqLetters + 1).Trim();
                            letters = letters.Trim();
                            // A bracketed group with two or more letters is spread out with
                            // commas, so "[EF]" becomes "[E,F]". A single letter such as "[E]" is
                            // left as it is.
                            if (letters.StartsWith("[") && letters.EndsWith("]"))
                            {
                                string innerLetters = letters.Substring(1, letters.Length - 2);
                                if (innerLetters.Length > 1)
                                {
                                    char[] lArray = innerLetters.ToCharArray();
                                    letters = "[" + string.Join(",", Array.ConvertAll<char, string>(lArray, delegate(char c) { return c.ToString(); })) + "]";
                                }
                            }
                        }
                    }
                }
            }

            Console.WriteLine("--- Virtual Drive Overview ---");
            Console.WriteLine("Driver Engine   : AVDM Virtual Engine");
            Console.WriteLine("Active Devices  : " + devNo);
            Console.WriteLine("Assigned Letters: " + letters);
            Console.WriteLine("--------------------------------");
        }
        else
        {
            Console.WriteLine("AVDM driver is not installed. Please run 'avdm -install' first.");
        }
    }

    static void CopyStream(Stream input, Stream output)
    {
        // The stream is copied in 4096-byte chunks until Read returns 0, so partial reads are
        // handled.
        byte[] buffer = new byte[4096];
        int bytesRead;
        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, bytesRead);
        }
    }

    static void ExtractResource(string resourceName, string targetPath)
    {
        // Manifest resource names are case-sensitive and carry the "AVDM." prefix. A missing name
        // yields null rather than an exception, and that case is reported here.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                Console.WriteLine("Resource not found: " + resourceName);
                return;
            }
            // FileMode.Create truncates any existing file. An IOException, such as when the target
            // is locked, is not caught here and reaches the caller; the calls in Main sit outside
            // its try block.
            using (FileStream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
            {
                CopyStream(stream, fileStream);
            }
        }
    }

    /// <summary>
    /// This checks the current process token. Under UAC a non-elevated administrator account is not
    /// in the role, so the tool must be started elevated.
    /// </summary>
    static bool IsAdministrator()
    {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns true only when the "-print" output has "Number of Devices=" followed by a positive
    /// integer before the next comma. Example: "Number of Devices=3, ..." gives "3" and returns
    /// true, while "=0" returns false. Any exception, such as a missing helper, also gives false.
    /// </summary>
    static bool CheckVirtualDriveExists(string isoCmdPath, string baseDir)
    {
        try
        {
            Process p = new Process();
            p.StartInfo.FileName = isoCmdPath;
            p.StartInfo.Arguments = "-print";
            p.StartInfo.WorkingDirectory = baseDir;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            if (output.Contains("Number of Devices="))
            {
                int idx = output.IndexOf("Number of Devices=");
                if (idx >= 0)
                {
                    string begin = output.Substring(idx);
                    string[] parts = begin.Split(new char[] { ',' });
                    if (parts.Length > 0)
                    {
                        string devNoStr = parts[0].Replace("Number of Devices=", "").Trim();
                        int devNo = 0;
                        // TryParse rejects text that is not a number, leaving devNo at 0, so the
                        // method returns false.
                        if (int.TryParse(devNoStr, out devNo) && devNo > 0) return true;
                    }
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }
}
