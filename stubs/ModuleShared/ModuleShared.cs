// Stand-in for AMP's SDK (ModuleShared): only the members that StorePlugin uses.
using System.Linq.Expressions;

namespace ModuleShared;

public abstract class WebMethodsBase
{
}

public class JSONMethodAttribute : Attribute
{
}

public class RequiresPermissionsAttribute : Attribute
{
    public RequiresPermissionsAttribute(object Permission)
    {
    }
}

public interface ILogger
{
    void Activity(string Message);
}

public interface IRunningTasksManager
{
    RunningTask CreateTask(string Name, string Description, bool Hidden, bool Cancellable, bool ShowProgress);
}

public enum TaskState
{
    Running,
    Ended,
    ErrorredOut
}

public class RunningTask
{
    public string Speed { get; set; }
    public TaskState State { get; private set; }
    public string Reason { get; private set; }
    public bool Status => State == TaskState.Ended;

    public RunningTask RunAsync(Func<RunningTask, Task> Work)
    {
        Work(this);
        return this;
    }

    public void End(TaskState State, string Reason) => (this.State, this.Reason) = (State, Reason);
}

public record ActionResult(bool Status, string Reason)
{
    public static readonly ActionResult Success = new(true, "");

    public static ActionResult FailureReason(string Reason) => new(false, Reason);
}

public record SettingModifiedEventArgs(Expression<Func<object>> Setting);

public class SettingStore
{
    public event EventHandler<SettingModifiedEventArgs> SettingModified;

    public void NotifySettingModified(object Sender, SettingModifiedEventArgs Args) => SettingModified?.Invoke(Sender, Args);
}

public abstract class AMPPlugin
{
    public abstract void Init(out WebMethodsBase APIMethods);
}
