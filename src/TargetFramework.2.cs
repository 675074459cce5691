namespace Eltador.PluginRegistration;

public enum TargetFramework
{
    Net48,
    Net8Windows7,
}
