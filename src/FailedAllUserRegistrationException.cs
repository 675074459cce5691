/*
 * Exception for a failed all-user plugin registration, optionally wrapping the exception that
 * caused it.
 */
namespace Eltador.PluginRegistration;

public class FailedAllUserRegistrationException : Exception
{
	public FailedAllUserRegistrationException(string message, Exception innerException) : base(message, innerException)
	{
	}

	public FailedAllUserRegistrationException(string message) : base(message)
	{
	}
}
