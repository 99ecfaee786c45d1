/*
 * Defines the store contracts and a base store that serves a filtered, paged view of a catalogue
 * and installs entries as files. The catalogue is read lazily through ReadCatalogue and cached
 * until ClearStoreData. Install records live in m_installed and in installed.json, which Save
 * rewrites whole. Matching is the shared path: it keeps the entries whose filters equal every
 * selection and overlays the installed version and flags. Installs and updates run as host tasks
 * through Run.
 */
using ModuleShared;
using System.Text.Json;

namespace StorePlugin;

public interface IStoreInfo
{
    string Name { get; }
}

public interface IStoreCategory
{
    string Id { get; }
    string Name { get; }
}

public interface IStoreEntry
{
    string Id { get; }
    string Name { get; }
    string Version { get; }
    string Installed { get; }
    bool Disabled { get; }
    bool AutoUpdate { get; }
}

public interface IStoreEntryType
{
}

public class EmptyStoreEntryType : IStoreEntryType
{
    public static readonly EmptyStoreEntryType Instance = new();
}

/// <summary>
/// Total counts all items before paging.
/// </summary>
public record PagedRecords<T>(IEnumerable<T> Records, int Total);

public record StoreCategory(string Id, string Name) : IStoreCategory;

public record StoreEntry(string Id, string Name, string Category, string Version, string File, Dictionary<string, string> Filters, string Installed, bool Disabled, bool AutoUpdate) : IStoreEntry;

public abstract class StoreBase : IStoreInfo
{
    protected readonly string m_folder;
    private readonly IRunningTasksManager m_tasks;
    /// <summary>
    /// Keyed by entry id, and replaced from installed.json when that file exists.
    /// </summary>
    private readonly Dictionary<string, StoreEntry> m_installed = new();
    private List<StoreEntry> m_catalogue;

    protected StoreBase(string Name, string Folder, IRunningTasksManager Tasks)
    {
        this.Name = Name;
        this.m_folder = Folder;
        this.m_tasks = Tasks;
        // RecordsFile uses m_folder, so that field must be set before this check.
        if (File.Exists(RecordsFile))
            m_installed = JsonSerializer.Deserialize<Dictionary<string, StoreEntry>>(File.ReadAllText(RecordsFile));
    }

    public string Name { get; }

    public bool CanUpdate => true;

    private List<StoreEntry> Catalogue => m_catalogue ??= ReadCatalogue();

    private string RecordsFile => Path.Combine(m_folder, "installed.json");

    protected abstract List<StoreEntry> ReadCatalogue();

    protected abstract string GetEntryFile(StoreEntry Entry);

    public IEnumerable<string> GetSupportedFilterKeys() => Catalogue.SelectMany(e => e.Filters.Keys).Distinct();

    /// <summary>
    /// The selection on FilterKey itself is dropped, so with only Game=Valheim selected, asking for
    /// Game values still lists every game. Entries that lack the key give null and are skipped.
    /// </summary>
    public Task<IEnumerable<string>> GetAvailableFilterValues(string FilterKey, Dictionary<string, string> Selections) =>
        Task.FromResult(Matching(Selections?.Where(s => s.Key != FilterKey)).Select(e => e.Filters.GetValueOrDefault(FilterKey)).Where(v => v != null).Distinct());

    public Task<IEnumerable<IStoreCategory>> GetCategoriesWithFilters(IStoreEntryType EntryType, Dictionary<string, string> Selections, int page, int pageSize) =>
        Task.FromResult(Page<IStoreCategory>(Matching(Selections).Select(e => e.Category).Distinct().Select(c => new StoreCategory(c, c)), page, pageSize).Records);

    public Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType EntryType, string CategoryId, string CategoryType, Dictionary<string, string> Selections, int page, int pageSize) =>
        Task.FromResult(Page<IStoreEntry>(Matching(Selections).Where(e => e.Category == CategoryId), page, pageSize));

    public Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType EntryType, string SearchQuery, Dictionary<string, string> Selections, int page, int pageSize) =>
        Task.FromResult(Page<IStoreEntry>(Matching(Selections).Where(e => e.Name.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase)), page, pageSize));

    /// <summary>
    /// An entry outside the selections throws inside the task, so the task ends ErrorredOut. Every
    /// install made here is enabled with auto-update on.
    /// </summary>
    public Task<RunningTask> InstallEntryWithFilters(string EntryId, Dictionary<string, string> Selections) =>
        Run($"Installing {EntryId}", () => Install((Matching(Selections).FirstOrDefault(e => e.Id == EntryId) ?? throw new KeyNotFoundException($"No entry {EntryId} matches the filter selections")) with { Disabled = false, AutoUpdate = true }));

    public Task<ActionResult> DeleteEntry(string EntryId)
    {
        // An unknown id fails without touching the disk. A disabled entry's file is deleted under
        // its .disabled name.
        if (!m_installed.Remove(EntryId, out var record))
            return Task.FromResult(ActionResult.FailureReason($"{EntryId} is not installed"));

        File.Delete(InstalledPath(record));
        Save();
        return Task.FromResult(ActionResult.Success);
    }

    public Task<RunningTask> UpdateEntry(string EntryId) => Run($"Updating {EntryId}", () => Update(EntryId));

    public Task<IStoreEntry> GetEntry(string EntryId) => Task.FromResult<IStoreEntry>(Matching(null).First(e => e.Id == EntryId));

    public Task SetEntryDisabled(string EntryId, bool Disabled)
    {
        var record = m_installed[EntryId] with { Disabled = Disabled };
        // Moves the file between its enabled and .disabled names before saving. An id that is not
        // installed throws KeyNotFoundException.
        File.Move(InstalledPath(m_installed[EntryId]), InstalledPath(record));
        return Save(record);
    }

    public Task SetEntryAutoUpdate(string EntryId, bool AutoUpdate) => Save(m_installed[EntryId] with { AutoUpdate = AutoUpdate });

    public void ClearStoreData() => m_catalogue = null;

    /// <summary>
    /// ToList snapshots the records before Update rewrites them. The first failing update stops the
    /// rest and errors the whole task.
    /// </summary>
    public Task<RunningTask> UpdateAllEntries() =>
        Run($"Updating {Name} store entries", () => m_installed.Values.Where(r => r.AutoUpdate).ToList().ForEach(r => Update(r.Id)));

    /// <summary>
    /// Null selections match every entry. Installed entries take their version, Disabled and
    /// AutoUpdate from their record.
    /// </summary>
    private IEnumerable<StoreEntry> Matching(IEnumerable<KeyValuePair<string, string>> Selections) =>
        Catalogue.Where(e => (Selections ?? []).All(s => e.Filters.GetValueOrDefault(s.Key) == s.Value))
            .Select(e => m_installed.TryGetValue(e.Id, out var r) ? e with { Installed = r.Installed, Disabled = r.Disabled, AutoUpdate = r.AutoUpdate } : e);

    /// <summary>
    /// Pages are zero-based: page 2 with pageSize 10 yields items 20 to 29.
    /// </summary>
    private static PagedRecords<T> Page<T>(IEnumerable<T> Items, int page, int pageSize) => new(Items.Skip(page * pageSize).Take(pageSize).ToList(), Items.Count());

    /// <summary>
    /// Needs an installed entry, or First throws. Disabled and AutoUpdate stay as the record has
    /// them; only the version follows the catalogue.
    /// </summary>
    private void Update(string EntryId) => Install(Matching(null).First(e => e.Id == EntryId && e.Installed != null));

    private void Install(StoreEntry Record)
    {
        // Deleting first matters: File.Copy here does not overwrite, and a changed Disabled flag
        // changes the file name.
        if (m_installed.TryGetValue(Record.Id, out var old))
            File.Delete(InstalledPath(old));

        File.Copy(GetEntryFile(Record), InstalledPath(Record));
        // A catalogue at 2.0 over a record at 1.0 saves Installed as 2.0.
        Save(Record with { Installed = Record.Version });
    }

    /// <summary>
    /// Relative to the working directory and shared by every store.
    /// </summary>
    private static string InstalledPath(StoreEntry Record) => Path.Combine(Directory.CreateDirectory("Installed").Name, Record.File + (Record.Disabled ? ".disabled" : ""));

    private Task Save(StoreEntry Record = null)
    {
        if (Record != null)
            m_installed[Record.Id] = Record;

        File.WriteAllText(RecordsFile, JsonSerializer.Serialize(m_installed));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Exceptions become ErrorredOut with their message instead of reaching the caller.
    /// </summary>
    private Task<RunningTask> Run(string Title, Action Work) => Task.FromResult(m_tasks.CreateTask(Title, Title, false, false, false).RunAsync(task =>
    {
        try
        {
            Work();
            task.End(TaskState.Ended, "");
        }
        catch (Exception ex)
        {
            task.End(TaskState.ErrorredOut, ex.Message);
        }
        return Task.CompletedTask;
    }));
}

public class FolderStore(string Name, string Folder, IRunningTasksManager Tasks) : StoreBase(Name, Folder, Tasks)
{
    /// <summary>
    /// Read again whenever the cache is empty.
    /// </summary>
    protected override List<StoreEntry> ReadCatalogue() => JsonSerializer.Deserialize<List<StoreEntry>>(File.ReadAllText(Path.Combine(m_folder, "catalogue.json")));

    protected override string GetEntryFile(StoreEntry Entry) => Path.Combine(m_folder, Entry.File);
}
