/*
 * Creates or updates a hidden scheduled task in the root folder that runs the given executable at
 * the user's logon, then reads the stored task back and checks its action path, principal, enabled
 * flags and time limit. In self-test mode the task and its trigger are disabled, ownership checks
 * are skipped and the action passes --self-test.
 */
using System.IO;
using System.Runtime.InteropServices;

internal static partial class ProxyLogonRecovery {
  private static bool RegisterTask(string executable, string name, bool selfTest) {
    dynamic scheduler = Scheduler();
    dynamic folder, existing, definition, trigger, action, task;
    var registered = false;
    try {
      folder = scheduler.GetFolder("\\");
      existing = Existing(folder, name);
      // A same-named task that OwnedTask rejects is never overwritten; registration stops here
      // instead.
      if (existing != null && !selfTest && !OwnedTask(existing))
        throw new InvalidDataException("Unrecognized recovery task.");
      definition = scheduler.NewTask(0);
      definition.RegistrationInfo.Source = Source;
      definition.RegistrationInfo.Description = "Restore only an abandoned Paranoia Guard proxy, then exit.";
      definition.Principal.UserId = Sid;
      // Logon type 3 is the interactive token and run level 0 the least-privileged level, so the
      // task runs as the logged-on user without elevation.
      definition.Principal.LogonType = 3;
      definition.Principal.RunLevel = 0;
      definition.Settings.Enabled = !selfTest;
      definition.Settings.Hidden = true;
      definition.Settings.DisallowStartIfOnBatteries = false;
      definition.Settings.StopIfGoingOnBatteries = false;
      definition.Settings.ExecutionTimeLimit = "PT45S";
      // Value 2 ignores a new start while an instance is still running.
      definition.Settings.MultipleInstances = 2;
      definition.Settings.StartWhenAvailable = true;
      // Trigger type 9 fires at logon, limited to Sid by the next line.
      trigger = definition.Triggers.Create(9);
      trigger.UserId = Sid;
      trigger.Enabled = !selfTest;
      action = definition.Actions.Create(0);
      action.Path = executable;
      action.Arguments = selfTest ? "--self-test":"--logon";
      // Flag 6 creates the task or updates an existing one.
      folder.RegisterTaskDefinition(name, definition, 6, Sid, null, 3, null);
      task = folder.GetTask(name);
      // Reading the task back confirms what the scheduler stored; any mismatch throws and leaves
      // registered false. Collection items are 1-based, hence Item(1).
      if (!selfTest && !OwnedTask(task))
        throw new InvalidDataException();
      if (task.Definition.Actions.Item(1).Path != executable ||
          task.Definition.Principal.RunLevel != 0)
        throw new InvalidDataException();
      if (task.Definition.Principal.LogonType != 3 || task.Definition.Settings.Enabled != !selfTest ||
          task.Definition.Triggers.Item(1).Enabled != !selfTest || task.Definition.Settings.ExecutionTimeLimit != "PT45S")
        throw new InvalidDataException();
      registered = true;
    }
    finally { if (Marshal.IsComObject(scheduler)) Marshal.FinalReleaseComObject(scheduler); }
    return registered;
  }

  /// <summary>
  /// Returns the registered task of that name in the folder, or null when the folder has none.
  /// </summary>
  private static dynamic Existing(dynamic folder, string name) {
    try { return folder.GetTask(name); }
    catch (COMException e) when (e.HResult == unchecked((int)0x80070002)) { return null; }
  }
}
