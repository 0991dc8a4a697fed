/*
 * Stand-in for Windows PowerShell's System.Management.Automation, used off Windows. It holds only
 * the members that the service calls and does the work by handing the scripts to pwsh, the
 * PowerShell dotnet tool found on PATH: the commands of one Invoke run in one session, in the order
 * added, as one pipeline sharing the script scope. Each output object comes back with its
 * properties through ConvertTo-Json; the run's error records fill Streams.Error, and a terminating
 * error makes Invoke throw.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Web.Script.Serialization;

namespace System.Management.Automation
{
    public class PowerShell : IDisposable
    {
        private PowerShell()
        {
        }

        public PSCommand Commands { get; } = new PSCommand();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        /// <summary>
        /// Each script is dot-sourced, so that a variable set by one is seen by the next.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            return PowerShellProcess.Run(string.Join(" | ", Commands.Scripts.Select(s => ". {\n" + s + "\n}")), Streams.Error);
        }

        public void Dispose()
        {
        }
    }

    public class PSCommand
    {
        internal List<string> Scripts { get; } = new List<string>();

        public PSCommand AddScript(string script)
        {
            Scripts.Add(script);
            return this;
        }
    }

    public class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public class ErrorRecord
    {
        private readonly string _message;

        internal ErrorRecord(string message)
        {
            _message = message;
        }

        public override string ToString()
        {
            return _message;
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class PSObject
    {
        private readonly object _baseObject;

        internal PSObject(object baseObject)
        {
            _baseObject = baseObject;
            var properties = baseObject as IDictionary<string, object>;
            if (properties != null)
            {
                foreach (KeyValuePair<string, object> property in properties)
                {
                    Properties.Add(new PSPropertyInfo(property.Key, property.Value));
                }
            }
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();

        public override string ToString()
        {
            return Convert.ToString(_baseObject);
        }
    }

    public abstract class PSMemberInfo
    {
        protected PSMemberInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PSPropertyInfo : PSMemberInfo
    {
        internal PSPropertyInfo(string name, object value) : base(name)
        {
            Value = value;
        }

        public object Value { get; }
    }

    /// <summary>
    /// Members are found by name in any case, and a missing one is null, as in PowerShell.
    /// </summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly Dictionary<string, T> _members = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public T this[string name]
        {
            get
            {
                T member;
                _members.TryGetValue(name, out member);
                return member;
            }
        }

        internal void Add(T member)
        {
            _members[member.Name] = member;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _members.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Runs one pipeline in a pwsh process and reads back its output and error records, which the
    /// wrapping script writes as JSON to a file beside it.
    /// </summary>
    internal static class PowerShellProcess
    {
        internal static Collection<PSObject> Run(string pipeline, Collection<ErrorRecord> errors)
        {
            string folder = Path.Combine(Path.GetTempPath(), "pwsh-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string scriptFile = Path.Combine(folder, "run.ps1");
            string resultFile = Path.Combine(folder, "result.json");
            File.WriteAllText(scriptFile,
                "$Error.Clear()\n" +
                "$__output = @(try { " + pipeline + " } catch { $__failure = $_ })\n" +
                "@{ Output = $__output; Errors = @($Error | ForEach-Object { \"$_\" }); Failure = \"$__failure\" } |\n" +
                "    ConvertTo-Json -Depth 5 | Set-Content -LiteralPath '" + resultFile.Replace("'", "''") + "'\n");
            try
            {
                var startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -File \"" + scriptFile + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                string standardError;
                using (Process process = Process.Start(startInfo))
                {
                    var standardOutput = process.StandardOutput.ReadToEndAsync();
                    standardError = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    standardOutput.Wait();
                }
                if (!File.Exists(resultFile))
                {
                    throw new RuntimeException(standardError);
                }

                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var result = (IDictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(resultFile));
                if (!string.IsNullOrEmpty((string)result["Failure"]))
                {
                    throw new RuntimeException((string)result["Failure"]);
                }
                foreach (object error in (object[])result["Errors"])
                {
                    errors?.Add(new ErrorRecord((string)error));
                }
                return new Collection<PSObject>(((object[])result["Output"]).Select(o => new PSObject(o)).ToList());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        private bool _opened;

        internal Runspace()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }

        /// <summary>
        /// A runspace is opened once: opening it again, also after Close or Dispose, throws.
        /// </summary>
        public void Open()
        {
            if (_opened)
            {
                throw new InvalidOperationException("The runspace is not in the BeforeOpen state.");
            }
            _opened = true;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Pipeline : IDisposable
    {
        internal Pipeline()
        {
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        public Collection<PSObject> Invoke()
        {
            return PowerShellProcess.Run(string.Join(" | ", Commands.Select(c => "& '" + c.CommandText.Replace("'", "''") + "'")), null);
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Command
    {
        public Command(string command)
        {
            CommandText = command;
        }

        public string CommandText { get; }
    }

    public class CommandCollection : Collection<Command>
    {
    }
}
