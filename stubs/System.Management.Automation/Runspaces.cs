// Stand-in for the PowerShell engine (System.Management.Automation.Runspaces): runspaces and pipelines
// whose scripts run in the served pwsh (see Pwsh.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace System.Management.Automation.Runspaces
{
    public class InitialSessionState
    {
        InitialSessionState()
        {
        }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace();
        }
    }

    /// <summary>Holds the variables its pipelines start with.</summary>
    public class Runspace : IDisposable
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Runspace()
        {
            SessionStateProxy = new SessionStateProxy(this);
        }

        public SessionStateProxy SessionStateProxy { get; }

        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class SessionStateProxy
    {
        readonly Runspace runspace;

        internal SessionStateProxy(Runspace runspace)
        {
            this.runspace = runspace;
        }

        /// <summary>Strings, numbers, arrays and tables reach the script by value; other objects as live objects.</summary>
        public void SetVariable(string name, object value)
        {
            runspace.Variables[name] = value;
        }
    }

    public class CommandCollection
    {
        internal readonly List<string> Scripts = new List<string>();

        public void AddScript(string scriptContents)
        {
            Scripts.Add(scriptContents);
        }
    }

    /// <summary>Runs its scripts in order, in one scope, in one pwsh process.</summary>
    public class Pipeline : IDisposable
    {
        readonly Runspace runspace;
        Process process;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        /// <summary>The script's errors, each a PSObject whose BaseObject is an ErrorRecord.</summary>
        public PipelineReader<object> Error { get; } = new PipelineReader<object>();

        public Collection<PSObject> Invoke()
        {
            return Pwsh.Run(runspace.Variables, Commands.Scripts, Error, p => process = p);
        }

        public void Stop()
        {
            try
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public class PipelineReader<T>
    {
        readonly Queue<T> items = new Queue<T>();

        internal void Add(T item)
        {
            lock (items)
                items.Enqueue(item);
        }

        public int Count { get { lock (items) return items.Count; } }

        public bool EndOfPipeline { get { return Count == 0; } }

        public T Read()
        {
            lock (items)
                return items.Count > 0 ? items.Dequeue() : default(T);
        }
    }
}
