/*
 * Declares one bool-returning Save operation, implemented here by TranslatorSettings.
 */
namespace Launcher.Components.Settings
{
    public interface ISaveable
    {
        bool Save();
    }
}
