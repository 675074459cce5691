/*
 * Names of Archicad Add-On Manager registry keys and values, the placeholder meaning the default
 * location, the default add-ons folder name and the executable name.
 */
namespace Eltador.PluginRegistration;

public static class ArchicadConstants
{
    public const string AddonManagerKeyName = "Add-On Manager";
    public const string IncludeKeyName = "Include";
    public const string NumberOfAddonsValueName = "Include Number";
    public const string ActualPathKeyName = "Actual Path";
    public const string DefaultLocationKeyName = "Default Location";
    public const string UseDefaultLocationName = "Use Default Location";
    public const string DefaultLocationDefaultValue = "%DEFAULT%";
    public const string AddOnsDefaultFolderName = "Add-Ons";
    public const string ExecutableName = "Archicad.exe";
}
