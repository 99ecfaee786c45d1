/*
 * Creates one FolderStore for each subfolder of the working directory's Stores folder, keyed by
 * folder name, and returns the resulting API object from Init.
 */
using ModuleShared;

namespace StorePlugin;

public class PluginMain(ILogger log, IRunningTasksManager tasks) : AMPPlugin
{
    private readonly WebMethods m_api = new(Directory.CreateDirectory("Stores").GetDirectories().ToDictionary(d => d.Name, d => (StoreBase)new FolderStore(d.Name, d.FullName, tasks)), tasks, log, new Settings());

    public override void Init(out WebMethodsBase APIMethods)
    {
        APIMethods = m_api;
    }
}
