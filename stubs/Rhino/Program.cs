// Stand-in for Rhino itself, the program that loads this plug-in; it does Rhino's part and no more.
// It loads the plug-in whose path it is given, creates its PlugIn and Command classes, runs the
// commands typed on standard input on Rhino's UI thread, and plays the Windows desktop that the
// plug-in watches, through the user32 stand-in in stubs/user32.
// Mono on Linux reads no keyboard layouts and has no public way to add one, so the two layouts that
// Windows would report are set into InputLanguage's private static list (field `all`) by reflection.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern IntPtr MakeWindow(string className, IntPtr parent, uint processId);

    [DllImport("user32.dll")]
    private static extern void MoveFocus(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern long PollCount();

    private static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        InstallKeyboardLayouts();

        // Rhino's windows, the window of another program, and Rhino in front with the focus on
        // its command line, as when a user types a command.
        uint rhino = (uint)Process.GetCurrentProcess().Id;
        IntPtr mainWindow = MakeWindow("RhinoMainWindow", IntPtr.Zero, rhino);
        IntPtr viewport = MakeWindow("RhinoViewport", mainWindow, rhino);
        var focusTargets = new Dictionary<string, IntPtr>
        {
            ["commandline"] = MakeWindow("RichEdit20W", mainWindow, rhino),
            ["viewport"] = MakeWindow("OpenGLSurface", viewport, rhino),
            ["panel"] = MakeWindow("Button", mainWindow, rhino),
            ["other"] = MakeWindow("Notepad", IntPtr.Zero, rhino + 1),
            ["none"] = IntPtr.Zero,
        };
        MoveFocus(focusTargets["commandline"]);

        Type[] types = Assembly.LoadFrom(args[0]).GetTypes();
        foreach (Type type in types)
        {
            if (typeof(PlugIn).IsAssignableFrom(type)) Activator.CreateInstance(type);
        }
        var commands = new Dictionary<string, Command>();
        foreach (Type type in types)
        {
            if (!typeof(Command).IsAssignableFrom(type)) continue;
            var command = (Command)Activator.CreateInstance(type);
            commands[command.EnglishName] = command;
        }

        MethodInfo runCommand = typeof(Command).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Instance);
        var doc = new RhinoDoc();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string name = line.Trim();
            if (name.Length == 0) continue;
            long polls = -1;
            OnUiThread(() =>
            {
                if (commands.TryGetValue(name, out Command command))
                {
                    runCommand.Invoke(command, new object[] { doc, RunMode.Interactive });
                }
                else if (name.StartsWith("focus ") && focusTargets.TryGetValue(name.Substring(6), out IntPtr target))
                {
                    MoveFocus(target);
                    polls = PollCount();
                }
                else
                {
                    Console.WriteLine("Unknown command: " + name);
                }
            });
            // After a focus move, waits for the plug-in's next poll, at most about a second, so
            // that what it prints comes before the next line's output.
            for (int i = 0; polls >= 0 && i < 100 && PollCount() == polls; i++) Thread.Sleep(10);
        }
        OnUiThread(() => { });
    }

    private static void OnUiThread(Action action)
    {
        using (var done = new ManualResetEventSlim())
        {
            RhinoApp.InvokeOnUiThread(new Action(() => { action(); done.Set(); }));
            done.Wait();
        }
    }

    private static void InstallKeyboardLayouts()
    {
        const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        ConstructorInfo language = typeof(InputLanguage).GetConstructor(hidden, null, new[] { typeof(IntPtr), typeof(CultureInfo), typeof(string) }, null);
        var layouts = new[]
        {
            (InputLanguage)language.Invoke(new object[] { new IntPtr(0x04090409), new CultureInfo("en-US"), "US" }),
            (InputLanguage)language.Invoke(new object[] { new IntPtr(0x08040804), new CultureInfo("zh-CN"), "Chinese (Simplified) - US" }),
        };
        object installed = typeof(InputLanguageCollection).GetConstructor(hidden, null, new[] { typeof(InputLanguage[]) }, null).Invoke(new object[] { layouts });
        typeof(InputLanguage).GetField("all", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, installed);
    }
}
