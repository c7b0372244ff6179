using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using System;

namespace QuotaRevive
{
    /// <summary>
    /// Adds every setting to LethalConfig's in-game menu. Only Plugin.RegisterLethalConfig reaches
    /// this class, so nothing loads LethalConfig's types when the menu plug-in is missing.
    /// </summary>
    internal static class LethalConfigBridge
    {
        internal static void Register()
        {
            int added = 0;
            foreach (ConfigEntryBase entry in Plugin.Instance.Config.Values)
            {
                BaseConfigItem item = ItemFor(entry);
                if (item == null) continue;
                LethalConfigManager.AddConfigItem(item);
                added++;
            }
            Plugin.Log.LogInfo($"LethalConfig: {added} settings added to the in-game menu.");
        }

        private static BaseConfigItem ItemFor(ConfigEntryBase entry)
        {
            switch (entry)
            {
                case ConfigEntry<bool> b:
                    return new BoolCheckBoxConfigItem(b, false);
                case ConfigEntry<int> i:
                    var ir = (AcceptableValueRange<int>)i.Description.AcceptableValues;
                    return new IntSliderConfigItem(i, new IntSliderOptions { Min = ir.MinValue, Max = ir.MaxValue, RequiresRestart = false });
                case ConfigEntry<float> f:
                    var fr = (AcceptableValueRange<float>)f.Description.AcceptableValues;
                    return new FloatSliderConfigItem(f, new FloatSliderOptions { Min = fr.MinValue, Max = fr.MaxValue, RequiresRestart = false });
                case ConfigEntry<string> s:
                    return new TextInputFieldConfigItem(s, false);
            }
            // The drop-down is generic over the enum, so it is built for the entry's own type.
            if (entry.SettingType.IsEnum)
                return (BaseConfigItem)Activator.CreateInstance(typeof(EnumDropDownConfigItem<>).MakeGenericType(entry.SettingType), entry, false);
            return null;
        }
    }
}
