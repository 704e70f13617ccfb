// Stand-in for Rhino's SDK (RhinoCommon), written from this plug-in's calls: it holds only the
// members that srf calls, and stubs/Rhino plays the Rhino that loads it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly BlockingCollection<Action> _uiQueue = new BlockingCollection<Action>();

        /// <summary>
        /// Rhino's one UI thread: it runs the queued delegates one at a time, in order, so a
        /// delegate never runs at the same time as a command, which runs on it too.
        /// </summary>
        static RhinoApp()
        {
            var uiThread = new Thread(() =>
            {
                foreach (Action action in _uiQueue.GetConsumingEnumerable()) action();
            });
            uiThread.IsBackground = true;
            uiThread.Start();
        }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            _uiQueue.Add(() => method.DynamicInvoke(args));
        }
    }

    public class RhinoDoc
    {
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success
    }

    public enum RunMode
    {
        Interactive
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}
