/*
 * Exposes store browsing, installing, updating and filter selection as JSON-callable methods, each
 * gated by one of three permissions. Most methods look up a store by name in the shared dictionary
 * and forward the call to it. Where the store call accepts them, the per-store filter selections
 * held in the settings object are passed along. SetStoreFilterSelections writes those selections,
 * and the browse and install calls read them. UpdateEverything runs the updates for every
 * updatable store inside one running task and stops at the first store that fails.
 */
using ModuleShared;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace StorePlugin
{
    class WebMethods : WebMethodsBase
    {
        public enum StorePermissions
        {
            BrowseStores,
            InstallStoreEntries,
            UpdateStoreEntries
        }

        /// <summary>
        /// Maps store name to store. Methods index it directly with the caller's name, so an
        /// unknown name throws KeyNotFoundException instead of returning an empty result.
        /// </summary>
        private readonly Dictionary<string, StoreBase> m_stores;
        private readonly IRunningTasksManager m_tasks;
        private readonly ILogger m_logger;
        private readonly Settings m_settings;

        public WebMethods(Dictionary<string, StoreBase> stores, IRunningTasksManager tasks, ILogger log, Settings settings)
        {
            this.m_stores = stores;
            this.m_tasks = tasks;
            this.m_logger = log;
            this.m_settings = settings;
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public IEnumerable<IStoreInfo> GetAvailableStores()
        {
            return m_stores.Values;
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public IEnumerable<string> GetStoreFilterKeys(string StoreName)
        {
            return m_stores[StoreName].GetSupportedFilterKeys();
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public Task<IEnumerable<string>> GetStoreFilterValues(string StoreName, string FilterKey)
        {
            // TryGetValue leaves selections null when nothing is saved for this store, so
            // selections?.Selected hands the store null rather than an empty dictionary.
            m_settings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var selections);
            return m_stores[StoreName].GetAvailableFilterValues(FilterKey, selections?.Selected);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public Task<IEnumerable<IStoreCategory>> GetStoreCategories(string StoreName)
        {
            m_settings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var selections);
            // Categories are fetched with fixed arguments 0 and 50. The entry and search methods
            // instead take page and pageSize from the caller.
            return m_stores[StoreName].GetCategoriesWithFilters(EmptyStoreEntryType.Instance, selections?.Selected, 0, 50);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public Task<PagedRecords<IStoreEntry>> GetStoreEntriesForCategory(string StoreName, string CategoryId, string CategoryType = "", int page = 0, int pageSize = 50)
        {
            m_settings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var selections);
            // page and pageSize pass through unchanged, with defaults 0 and 50. No range check is
            // done here.
            return m_stores[StoreName].GetEntriesForCategoryWithFilters(EmptyStoreEntryType.Instance, CategoryId, CategoryType, selections?.Selected, page, pageSize);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public Task<PagedRecords<IStoreEntry>> SearchStore(string StoreName, string SearchQuery, int page = 0, int pageSize = 50)
        {
            m_settings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var selections);
            return m_stores[StoreName].SearchWithFilters(EmptyStoreEntryType.Instance, SearchQuery, selections?.Selected, page, pageSize);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.InstallStoreEntries)]
        public Task<RunningTask> InstallStoreEntry(string StoreName, string EntryId)
        {
            m_logger.Activity($"User requested installation of store entry {EntryId} from store {StoreName}");
            m_settings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var selections);
            // Installing applies the saved filter selections. Updating and uninstalling do not
            // pass any filters.
            return m_stores[StoreName].InstallEntryWithFilters(EntryId, selections?.Selected);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.InstallStoreEntries)]
        public Task<ActionResult> UninstallStoreEntry(string StoreName, string EntryId)
        {
            m_logger.Activity($"User requested uninstallation of store entry {EntryId} from store {StoreName}");
            // Uninstalling is gated by InstallStoreEntries; there is no separate permission for
            // it.
            return m_stores[StoreName].DeleteEntry(EntryId);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.UpdateStoreEntries)]
        public Task<RunningTask> UpdateStoreEntry(string StoreName, string EntryId)
        {
            m_logger.Activity($"User requested update of store entry {EntryId} from store {StoreName}");
            return m_stores[StoreName].UpdateEntry(EntryId);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.InstallStoreEntries)]
        public Task<IStoreEntry> GetStoreEntry(string StoreName, string EntryId)
        {
            // Fetching a single entry needs InstallStoreEntries rather than BrowseStores.
            return m_stores[StoreName].GetEntry(EntryId);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.InstallStoreEntries)]
        public Task SetStoreEntryDisabled(string StoreName, string EntryId, bool Disabled)
        {
            m_logger.Activity($"User set disabled to {Disabled} for store entry {EntryId} from store {StoreName}");
            return m_stores[StoreName].SetEntryDisabled(EntryId, Disabled);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.InstallStoreEntries)]
        public Task SetStoreEntryAutoUpdate(string StoreName, string EntryId, bool AutoUpdate)
        {
            m_logger.Activity($"User set auto-update to {AutoUpdate} for store entry {EntryId} from store {StoreName}");
            return m_stores[StoreName].SetEntryAutoUpdate(EntryId, AutoUpdate);
        }

        [JSONMethod, RequiresPermissions(StorePermissions.InstallStoreEntries)]
        public ActionResult ClearStoreData(string StoreName)
        {
            m_logger.Activity($"User requested clearing of store data and cache for {StoreName}");
            // Success is returned as soon as this call returns. An exception thrown by it
            // propagates to the caller instead.
            m_stores[StoreName].ClearStoreData();
            return ActionResult.Success;
        }

        [JSONMethod, RequiresPermissions(StorePermissions.UpdateStoreEntries)]
        public Task<RunningTask> UpdateStoreEntries(string StoreName)
        {
            return m_stores[StoreName].UpdateAllEntries();
        }

        [JSONMethod, RequiresPermissions(StorePermissions.UpdateStoreEntries)]
        public Task<RunningTask> UpdateEverything()
        {
            // The task is created and started right away, then wrapped in an already-completed
            // Task. The caller therefore gets the RunningTask handle immediately while the updates
            // keep running.
            return Task.FromResult(m_tasks.CreateTask("Updating all stores", "Updating all store entries", false, false, false).RunAsync(async (task) =>
            {
                m_logger.Activity("User requested update of all store entries from all stores");
                // Stores whose CanUpdate is false are skipped. The rest are updated one after
                // another, each awaited before the next starts.
                foreach (var store in m_stores.Values.Where(s => s.CanUpdate))
                {
                    // Speed holds the status text, naming the store currently being updated.
                    task.Speed = $"Updating {store.Name} store entries...";
                    var res = await store.UpdateAllEntries();
                    // The first failing store ends the whole task as ErrorredOut, with that
                    // store's reason. Stores later in the loop are not attempted, and stores
                    // already processed are not rolled back here.
                    if (!res.Status)
                    {
                        task.End(TaskState.ErrorredOut, $"Failed to update store {store.Name}: {res.Reason}");
                        return;
                    }
                }
                // This line is reached only when every updatable store succeeded. If no store can
                // update, the task ends here at once.
                task.End(TaskState.Ended, "");
            }));
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public Dictionary<string, string> GetStoreFilterSelections(string StoreName)
        {
            if (m_settings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var selections))
            {
                // The caller gets a copy, so editing the returned dictionary does not change the
                // saved selections.
                return new Dictionary<string, string>(selections.Selected);
            }
            // A store with no saved selections yields an empty dictionary, never null.
            return new Dictionary<string, string>();
        }

        [JSONMethod, RequiresPermissions(StorePermissions.BrowseStores)]
        public void SetStoreFilterSelections(string StoreName, Dictionary<string, string> Filters)
        {
            // A null Filters clears all selections for the store.
            if (Filters == null)
                Filters = new Dictionary<string, string>();

            if (!m_settings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var selections))
            {
                // The first save for a store creates its selections object and registers it under
                // the store name.
                selections = new Settings.StoreSettings.StoreEntryFilterSelections();
                m_settings.Stores.StoreFilterSelections[StoreName] = selections;
            }
            // The saved selections are replaced wholesale, not merged. Copying Filters means later
            // changes to the caller's dictionary do not reach the settings.
            selections.Selected = new Dictionary<string, string>(Filters);
            // Signals the settings system that the Stores section changed. The lambda identifies
            // which setting was modified.
            m_settings.NotifySettingModified(this, new SettingModifiedEventArgs(() => m_settings.Stores));
        }
    }
}
