/*
 * Base for classes that release resources: the public Dispose calls the protected
 * Dispose(bool disposing) that each subclass overrides.
 */
namespace Eltador.Core;

public abstract class Disposable : IDisposable
{
	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected abstract void Dispose(bool disposing);
}
