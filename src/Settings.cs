/*
 * Holds, per string key, a map of selected filter values; every dictionary starts empty rather
 * than null.
 */
using ModuleShared;

namespace StorePlugin;

public class Settings : SettingStore
{
    public StoreSettings Stores { get; set; } = new();

    public class StoreSettings
    {
        public Dictionary<string, StoreEntryFilterSelections> StoreFilterSelections { get; set; } = new();

        public class StoreEntryFilterSelections
        {
            public Dictionary<string, string> Selected { get; set; } = new();
        }
    }
}
