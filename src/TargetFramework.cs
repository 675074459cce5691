/*
 * Lists the .NET target frameworks that plugin registration distinguishes between.
 */
namespace Eltador.PluginRegistration;

public enum TargetFramework
{
    Net48,
    Net8Windows10,
    Net10Windows10,
}
