// Stand-in for PowerShell (System.Management.Automation), which Mono does not have: the members
// PCReporter calls. The cmdlets it uses answer from the "powershell" section of the
// WINDOWS_HOST_STATE file (one list of objects per cmdlet; an object answers a call when each of
// its "-Parameter" entries equals the value the call passes), "| Select a, b" and
// "process { $_.A.B }" stages work on those objects, and any other command runs as a native process.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members;

        internal PSMemberInfoCollection(List<T> members)
        {
            this.members = members;
        }

        /// <summary>
        /// Null when the object has no such property, as in PowerShell.
        /// </summary>
        public T this[string name] => members.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<T> GetEnumerator() => members.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PSObject
    {
        private readonly object baseObject;

        internal PSObject(object baseObject)
        {
            this.baseObject = baseObject;
            // Unlike PowerShell, which adapts the public properties of any .NET object, only a
            // JObject base yields properties here; a string or a number has none.
            var properties = baseObject is JObject o
                ? o.Properties().Select(p => new PSPropertyInfo(p.Name, HostState.ToClr(p.Value))).ToList()
                : new List<PSPropertyInfo>();
            Properties = new PSMemberInfoCollection<PSPropertyInfo>(properties);
        }

        internal PSObject(List<PSPropertyInfo> properties)
        {
            Properties = new PSMemberInfoCollection<PSPropertyInfo>(properties);
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; }

        public override string ToString()
        {
            // A base that is not a string gives the @{Name=Value; ...} form, or just "@{}" for a
            // number, where PowerShell gives the base object's own ToString text.
            return baseObject as string ?? "@{" + string.Join("; ", Properties.Select(p => p.Name + "=" + p.Value)) + "}";
        }
    }

    public class PowerShell : IDisposable
    {
        private readonly Pipeline pipeline = new Pipeline();

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string cmdlet)
        {
            pipeline.Commands.Add(cmdlet);
            return this;
        }

        public Collection<PSObject> Invoke() => pipeline.Invoke();

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace();
    }

    public class Runspace : IDisposable
    {
        public void Open() { }

        public void Close() { }

        public Pipeline CreatePipeline() => new Pipeline();

        public void Dispose() { }
    }

    public class CommandParameter
    {
        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
    }

    public class Command
    {
        public Command(string command) : this(command, false) { }

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }
        public bool IsScript { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public class CommandCollection : Collection<Command>
    {
        public void Add(string command) => Add(new Command(command));

        public void AddScript(string scriptContents) => Add(new Command(scriptContents, true));
    }

    public class PipelineReader<T>
    {
        private readonly Collection<T> items;

        internal PipelineReader(Collection<T> items)
        {
            this.items = items;
        }

        /// <summary>
        /// Unlike PowerShell's reader, this does not drain: every call returns the same live
        /// collection, errors from later Invoke calls included.
        /// </summary>
        public Collection<T> ReadToEnd() => items;
    }

    public class Pipeline : IDisposable
    {
        private readonly Collection<object> errors = new Collection<object>();

        public Pipeline()
        {
            Error = new PipelineReader<object>(errors);
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        public bool HadErrors => errors.Count > 0;

        public PipelineReader<object> Error { get; }

        public Collection<PSObject> Invoke()
        {
            var objects = new List<PSObject>();
            foreach (var stage in Commands.SelectMany(Engine.Stages))
            {
                objects = Engine.Run(stage, objects, errors);
            }
            return new Collection<PSObject>(objects);
        }

        public void Dispose() { }
    }
}
