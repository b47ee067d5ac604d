using System;

internal static partial class ProxyLogonRecovery
{
    private const string Source = "Paranoia Guard per-user network recovery v1";

    private static bool OwnedTask(dynamic task)
    {
        try
        {
            dynamic definition = task.Definition;
            // Task Scheduler collections start at 1, so Item(1) is the first action.
            return OwnedDefinition(
                (string)definition.RegistrationInfo.Source,
                (string)definition.Principal.UserId,
                (int)definition.Principal.LogonType,
                (int)definition.Principal.RunLevel,
                (int)definition.Actions.Count,
                (int)definition.Actions.Item(1).Type,
                (string)definition.Actions.Item(1).Path,
                (string)definition.Actions.Item(1).Arguments);
        }
        catch
        {
            // A missing action, a null cast to int, or any COM error counts as a task not owned.
            return false;
        }
    }

    private static dynamic Scheduler()
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        service.Connect();
        return service;
    }
}
