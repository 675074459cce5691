/*
 * Hands out the registry roots that the registrations and detections read and write.
 */
namespace Eltador.Registry;

public interface IRegistryProvider
{
	IRegistryKey GetCurrentUser();

	IRegistryKey GetLocalMachine();

	IRegistryKey GetUsers();
}
