// Stand-in for the monitoring service that starts MiveRex: runs MiveRex.exe's Main in this process
// with its thirteen arguments, then hands it each command given here through the shared memory and
// its events, and polls RETCODE until the command's code is known.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Text;
using System.Threading;

class MiveRexHost
{
    const uint MapSize = 8192;
    static MemoryMappedViewStream view;
    static EventWaitHandle dataAvailable, done;

    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("usage: MiveRexHost.exe <server url> <port> <log file> <N|D> [NAME|switches | RETCODE|<key> | SLEEP|<seconds>]...");
            return 2;
        }
        int pid = Process.GetCurrentProcess().Id;
        string map = "MiveRexMap" + pid;
        view = MemoryMappedFile.CreateOrOpen(map, MapSize).CreateViewStream(0, MapSize);
        string[] helperArgs = { args[0], args[1], MapSize.ToString(), map, "MiveRexDataAvail" + pid, "MiveRexDone" + pid,
            "MiveRexShuttingDown" + pid, pid.ToString(), args[3], args[2], "0", "20", "30" };
        Assembly helper = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MiveRex.exe"));
        Thread t = new Thread(() => helper.EntryPoint.Invoke(null, new object[] { helperArgs }));
        t.IsBackground = true;
        t.Start();

        string go = "";
        for (int i = 0; i < 300 && !go.StartsWith("GO "); i++)
        {
            Thread.Sleep(100);
            go = ReadText();
        }
        if (!go.StartsWith("GO "))
        {
            Console.WriteLine("HOST: no GO from MiveRex");
            return 3;
        }
        string helperPid = go.Substring(3).Trim();
        Console.WriteLine("HOST: {0}", go.Trim());
        dataAvailable = EventWaitHandle.OpenExisting(helperArgs[4]);
        done = EventWaitHandle.OpenExisting(helperArgs[5]);

        int failures = 0;
        for (int i = 4; i < args.Length; i++)
        {
            string cmd = args[i];
            string name = cmd.Split('|')[0];
            string arg = cmd.Substring(name.Length).TrimStart('|');
            if (name == "SLEEP")
            {
                Thread.Sleep(int.Parse(arg) * 1000);
                continue;
            }
            if (name == "RETCODE")
            {
                uint? code = Send(string.Format("RETCODE {0} |{1}", helperPid, arg));
                Console.WriteLine("HOST: RETCODE {0} -> {1}", arg, Hex(code));
                continue;
            }
            uint? key = Send(cmd);
            Console.WriteLine("HOST: {0} queued, key {1}", name, key);
            uint? ret = 0xFFFFFFFF;
            DateTime until = DateTime.Now.AddMinutes(3);
            for (bool first = true; key != null && ret == 0xFFFFFFFF && DateTime.Now < until; first = false)
            {
                if (!first) Thread.Sleep(500);
                ret = Send(string.Format("RETCODE {0} |{1}", helperPid, key));
                if (first && ret == 0xFFFFFFFF) Console.WriteLine("HOST: {0} in progress ({1})", name, Hex(ret));
            }
            if (ret == null || ret == 0xFFFFFFFF) failures++;
            Console.WriteLine("HOST: {0} -> {1}", name, Hex(ret));
        }
        Environment.Exit(failures);
        return failures;
    }

    static string Hex(uint? code)
    {
        return code == null ? "no answer" : string.Format("0x{0:X8}", code);
    }

    static string ReadText()
    {
        byte[] b = new byte[MapSize];
        view.Seek(0, SeekOrigin.Begin);
        view.Read(b, 0, b.Length);
        string s = Encoding.Unicode.GetString(b);
        int end = s.IndexOf('\0');
        return end < 0 ? s : s.Substring(0, end);
    }

    // One exchange: take the channel, write the command (UTF-16, NUL-filled to the end), signal,
    // wait for the helper and read the four bytes it wrote back, then free the channel.
    static uint? Send(string cmd)
    {
        if (!done.WaitOne(60000)) return null;
        byte[] b = new byte[MapSize];
        Encoding.Unicode.GetBytes(cmd, 0, Math.Min(cmd.Length, (int)MapSize / 2 - 1), b, 0);
        view.Seek(0, SeekOrigin.Begin);
        view.Write(b, 0, b.Length);
        view.Flush();
        dataAvailable.Set();
        bool answered = done.WaitOne(60000);
        uint? result = null;
        if (answered)
        {
            view.Seek(0, SeekOrigin.Begin);
            view.Read(b, 0, 4);
            result = BitConverter.ToUInt32(b, 0);
        }
        done.Set();
        return result;
    }
}
