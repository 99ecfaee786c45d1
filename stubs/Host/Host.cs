// Stand-in for AMP: loads the plug-in and calls its API methods as typed on standard input.
using ModuleShared;
using StorePlugin;
using System.Text.Json;

var host = new Host();
new PluginMain(host, host).Init(out var api);
while (Console.ReadLine() is { } line)
{
    try
    {
        var method = api.GetType().GetMethod(line.Split(' ')[0]) ?? throw new MissingMethodException();
        var parameters = method.GetParameters();
        var typed = line.Split(' ', parameters.Length + 1)[1..];
        var result = method.Invoke(api, parameters.Select((p, i) => i >= typed.Length ? Type.Missing : p.ParameterType == typeof(string) ? typed[i] : JsonSerializer.Deserialize(typed[i], p.ParameterType)).ToArray());
        if (result is Task task)
        {
            await task;
            result = method.ReturnType.GetProperty("Result")?.GetValue(task);
        }
        Console.WriteLine(JsonSerializer.Serialize(result));
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.GetBaseException().Message);
    }
}

public class Host : ILogger, IRunningTasksManager
{
    public void Activity(string Message) => Console.WriteLine(Message);

    public RunningTask CreateTask(string Name, string Description, bool Hidden, bool Cancellable, bool ShowProgress) => new();
}
