// Stand-in for the two COM services the programs activate by ProgID (not Windows' COM, firewall or
// Task Scheduler), compiled into the Mono build only, where Type.GetTypeFromProgID is not
// implemented. This global-namespace Type is found before System.Type by the programs' own
// global-namespace code; it answers "HNetCfg.FwPolicy2" and "Schedule.Service" and converts to the
// System.Type that Activator.CreateInstance takes. Only the members the programs call are here;
// the stand-ins store and return what they are given and run nothing.
// - Firewall rules: $HOME/.winstub/firewall, one rule a line, tab-separated: Name, Direction,
//   Action, Protocol, ApplicationName, ServiceName, Enabled (true/false). Read on each Rules call;
//   setting a rule's Enabled writes the file back. Nothing here creates rules.
// - Tasks: $HOME/.winstub/tasks/<task name>, each the registered definition as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

public sealed class Type {
    readonly System.Type type;
    Type(System.Type type) { this.type = type; }

    public static Type GetTypeFromProgID(string progID) {
        if (progID == "HNetCfg.FwPolicy2") return new Type(typeof(WinStub.FirewallPolicy));
        if (progID == "Schedule.Service") return new Type(typeof(WinStub.TaskService));
        return null;
    }

    public static implicit operator System.Type(Type type) { return type == null ? null : type.type; }
}

namespace WinStub {
    static class Store {
        public static string File(string name) {
            string file = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", ".winstub", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }
    }

    public sealed class FirewallPolicy {
        List<FirewallRule> rules = new List<FirewallRule>();

        public IEnumerable Rules {
            get {
                string file = Store.File("firewall");
                rules = !File.Exists(file) ? new List<FirewallRule>() : File.ReadAllLines(file)
                    .Where(line => line.Length > 0).Select(line => new FirewallRule(this, line.Split('\t'))).ToList();
                return rules;
            }
        }

        internal void Save() {
            File.WriteAllLines(Store.File("firewall"), rules.Select(rule => rule.ToString()).ToArray());
        }
    }

    public sealed class FirewallRule {
        readonly FirewallPolicy policy;
        bool enabled;
        public string Name, ApplicationName, ServiceName;
        public int Direction, Action, Protocol;

        internal FirewallRule(FirewallPolicy policy, string[] fields) {
            this.policy = policy;
            Name = fields[0]; Direction = int.Parse(fields[1]); Action = int.Parse(fields[2]); Protocol = int.Parse(fields[3]);
            ApplicationName = fields[4]; ServiceName = fields[5]; enabled = bool.Parse(fields[6]);
        }

        public bool Enabled { get { return enabled; } set { enabled = value; policy.Save(); } }

        public override string ToString() {
            return string.Join("\t", Name, Direction, Action, Protocol, ApplicationName, ServiceName, enabled ? "true" : "false");
        }
    }

    public sealed class TaskService {
        public void Connect() { Store.File("tasks/"); }
        public TaskFolder GetFolder(string path) { return new TaskFolder(); }
        public TaskDefinition NewTask(int flags) { return new TaskDefinition(); }
    }

    public sealed class TaskFolder {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static string Existing(string name) {
            string file = Store.File("tasks/" + name);
            // The Task Scheduler's answer for a task that is not registered: ERROR_FILE_NOT_FOUND.
            if (!File.Exists(file)) throw new COMException("The system cannot find the file specified.", unchecked((int)0x80070002));
            return file;
        }

        public RegisteredTask GetTask(string name) {
            return new RegisteredTask { Definition = Json.Deserialize<TaskDefinition>(File.ReadAllText(Existing(name))) };
        }

        public RegisteredTask RegisterTaskDefinition(string name, TaskDefinition definition, int flags, object userId, object password, int logonType, object sddl) {
            File.WriteAllText(Store.File("tasks/" + name), Json.Serialize(definition));
            return GetTask(name);
        }

        public void DeleteTask(string name, int flags) { File.Delete(Existing(name)); }
    }

    public sealed class RegisteredTask { public TaskDefinition Definition; }

    public sealed class TaskDefinition {
        public RegistrationInfo RegistrationInfo = new RegistrationInfo();
        public TaskPrincipal Principal = new TaskPrincipal();
        public TaskSettings Settings = new TaskSettings();
        public TaskItems<TaskTrigger> Triggers = new TaskItems<TaskTrigger>();
        public TaskItems<TaskAction> Actions = new TaskItems<TaskAction>();
    }

    public sealed class RegistrationInfo { public string Source, Description; }
    public sealed class TaskPrincipal { public string UserId; public int LogonType, RunLevel; }

    public sealed class TaskSettings {
        public bool Enabled = true, Hidden, DisallowStartIfOnBatteries, StopIfGoingOnBatteries, StartWhenAvailable;
        public string ExecutionTimeLimit;
        public int MultipleInstances;
    }

    public class TaskItem { public int Type; }
    public sealed class TaskTrigger : TaskItem { public string UserId; public bool Enabled = true; }
    public sealed class TaskAction : TaskItem { public string Path, Arguments; }

    /// <summary>A Task Scheduler collection: Item counts from 1.</summary>
    public sealed class TaskItems<T> where T : TaskItem, new() {
        public List<T> List = new List<T>();
        public T Create(int type) { var item = new T { Type = type }; List.Add(item); return item; }
        public T Item(int index) { return List[index - 1]; }
        [ScriptIgnore] public int Count { get { return List.Count; } }
    }
}
