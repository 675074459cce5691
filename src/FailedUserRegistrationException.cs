/*
 * Exception for a failed per-user plugin registration that carries the affected user's name, with
 * or without an inner exception.
 */
namespace Eltador.PluginRegistration;

public class FailedUserRegistrationException : Exception
{
	public FailedUserRegistrationException(string message, Exception innerException, string userName)
		: base(message, innerException)
	{
		UserName = userName;
	}

	public FailedUserRegistrationException(string message, string userName)
		: base(message)
	{
		UserName = userName;
	}

	public string UserName { get; set; }
}
