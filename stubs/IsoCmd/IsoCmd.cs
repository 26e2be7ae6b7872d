// Stand-in for IsoCmd.exe and the ISODrive virtual-drive driver (ISODrive.sys, ISODrv64.sys), another
// maker's Windows kernel driver that is not rebuilt here. It reads no image: it keeps the driver's devices
// in a text file in its working directory, one line a device ("E:", or "E:|<image path>" when an image is
// mounted); no file means the driver is not installed. Every refusal writes one line to standard error.
using System;
using System.Collections.Generic;
using System.IO;

class IsoCmd
{
    const string StateFile = "ISODrive.devices";
    const int MaxDevices = 'Z' - 'E' + 1;

    static int Main(string[] args)
    {
        string command = args.Length > 0 ? args[0].ToLower() : "";
        List<string> devices = File.Exists(StateFile) ? new List<string>(File.ReadAllLines(StateFile)) : null;

        if (command == "-install")
        {
            if (!File.Exists("ISODrive.sys") && !File.Exists("ISODrv64.sys"))
                return Fail("Driver file ISODrive.sys or ISODrv64.sys not found.");
            if (devices == null) devices = new List<string> { NextFreeLetter(new List<string>()) };
        }
        else if (devices == null)
        {
            return Fail("ISODrive is not installed.");
        }

        switch (command)
        {
            case "-install":
                break;

            case "-remove":
                File.Delete(StateFile);
                return 0;

            case "-print":
                string letters = "";
                foreach (string device in devices) letters += device[0];
                Console.WriteLine("ISODrive V1.0");
                Console.WriteLine("Number of Devices=" + devices.Count + ", Drive Letters=[" + letters + "]");
                return 0;

            case "-mount":
                int mountIndex = FindDevice(devices, args[1]);
                if (mountIndex < 0) return Fail("No virtual device on drive " + args[1]);
                if (!File.Exists(args[2])) return Fail("Image file not found: " + args[2]);
                devices[mountIndex] = devices[mountIndex].Substring(0, 2) + "|" + Path.GetFullPath(args[2]);
                break;

            case "-eject":
                int ejectIndex = FindDevice(devices, args[1]);
                if (ejectIndex < 0) return Fail("No virtual device on drive " + args[1]);
                if (devices[ejectIndex].Length == 2) return Fail("No image mounted on drive " + args[1]);
                devices[ejectIndex] = devices[ejectIndex].Substring(0, 2);
                break;

            case "-number":
                int number;
                if (!int.TryParse(args[1], out number) || number < 1 || number > MaxDevices)
                    return Fail("Number of devices must be from 1 to " + MaxDevices + ": " + args[1]);
                while (devices.Count > number) devices.RemoveAt(devices.Count - 1);
                while (devices.Count < number) devices.Add(NextFreeLetter(devices));
                break;

            case "-change":
                int devNo;
                if (!int.TryParse(args[1], out devNo) || devNo < 0 || devNo >= devices.Count)
                    return Fail("No device number " + args[1]);
                string letter = args[2].ToUpper();
                if (letter.Length != 2 || letter[0] < 'A' || letter[0] > 'Z' || letter[1] != ':')
                    return Fail("Not a drive letter: " + args[2]);
                int holder = FindDevice(devices, letter);
                if (holder >= 0 && holder != devNo) return Fail("Drive letter " + letter + " is in use.");
                devices[devNo] = letter + devices[devNo].Substring(2);
                break;

            default:
                return Fail("Unknown command: " + command);
        }

        File.WriteAllLines(StateFile, devices.ToArray());
        return 0;
    }

    static int FindDevice(List<string> devices, string drive)
    {
        for (int i = 0; i < devices.Count; i++)
            if (string.Equals(devices[i].Substring(0, 2), drive, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    static string NextFreeLetter(List<string> devices)
    {
        char letter = 'E';
        while (FindDevice(devices, letter + ":") >= 0) letter++;
        return letter + ":";
    }

    static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}
