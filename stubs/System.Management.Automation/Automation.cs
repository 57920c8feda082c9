// Stand-in for the PowerShell engine (System.Management.Automation): the public types its callers use.
// The scripts themselves run in the served pwsh (see Pwsh.cs).
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    /// <summary>One output item or error item of a pipeline.</summary>
    public class PSObject
    {
        internal PSObject(object baseObject)
        {
            BaseObject = baseObject;
        }

        public object BaseObject { get; }
    }

    /// <summary>An error the script raised, as pwsh reported it.</summary>
    public class ErrorRecord
    {
        internal ErrorRecord(Hashtable fields)
        {
            Exception = new Exception((string)fields["M"] ?? "");
            FullyQualifiedErrorId = (string)fields["I"];
            CategoryInfo = new ErrorCategoryInfo((string)fields["C"]);
            InvocationInfo = new InvocationInfo(fields["N"] == null ? null : new CommandInfo((string)fields["N"]), (string)fields["P"]);
        }

        public Exception Exception { get; }
        public string FullyQualifiedErrorId { get; }
        public ErrorCategoryInfo CategoryInfo { get; }
        public InvocationInfo InvocationInfo { get; }
    }

    public class ErrorCategoryInfo
    {
        readonly string text;

        internal ErrorCategoryInfo(string text)
        {
            this.text = text ?? "";
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class InvocationInfo
    {
        internal InvocationInfo(CommandInfo myCommand, string positionMessage)
        {
            MyCommand = myCommand;
            PositionMessage = positionMessage ?? "";
        }

        /// <summary>The command that raised the error; null when the script itself did.</summary>
        public CommandInfo MyCommand { get; }
        public string PositionMessage { get; }
    }

    public class CommandInfo
    {
        internal CommandInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A pipeline of its own runspace, run in the background by BeginInvoke.</summary>
    public class PowerShell
    {
        readonly Pipeline pipeline = new Runspace().CreatePipeline();

        PowerShell()
        {
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public CommandCollection Commands { get { return pipeline.Commands; } }

        public PowerShell AddScript(string script)
        {
            pipeline.Commands.AddScript(script);
            return this;
        }

        public IAsyncResult BeginInvoke()
        {
            return Task.Run(() => pipeline.Invoke());
        }

        public Collection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            return ((Task<Collection<PSObject>>)asyncResult).GetAwaiter().GetResult();
        }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>Doubles every single-quote character, so the text can sit inside '...'.</summary>
        public static string EscapeSingleQuotedStringContent(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201a' || c == '\u201b')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
