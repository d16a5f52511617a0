/*
 * Enforces a single running instance with a named global mutex built from a GUID. The constructor
 * waits up to five seconds to own it and throws MutexIsOwnedException if another process still
 * holds it. Dispose disposes the mutex once.
 */
using System;
using System.Threading;

namespace PercoIntegration
{
	/// <summary>
	/// Разрешить только один процесс одного экземпляра
	/// </summary>
	public class SingleInstanceApplication : IDisposable
	{
		private readonly Guid _appGuid;

		private readonly bool _hasHandle;

		private readonly Mutex _mutex;

		private int disposed;

		private string MutexID
		{
			get
			{
				string appIdStr = _appGuid.ToString("D");
				// The tripled braces emit literal braces, giving a name such as
				// Global\{66bfd03b-...} in D format.
				return $@"Global\{{{appIdStr}}}";
			}
		}

		protected SingleInstanceApplication(Guid appGuid)
		{
			_appGuid = appGuid;

			_mutex = new Mutex(false, MutexID);
			_hasHandle = false;

			try
			{
				var timeout = TimeSpan.FromSeconds(5);
				// WaitOne returns false after five seconds if another holder keeps the mutex,
				// which is turned into a timeout below.
				_hasHandle = _mutex.WaitOne(timeout, false);
				if (_hasHandle == false)
					throw new TimeoutException("Timeout waiting for exclusive access");
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex means the previous owner exited without releasing it, and
				// this wait still gains ownership.
				_hasHandle = true;
			}

			catch (TimeoutException ex)
			{
				_mutex.Dispose();
				// The mutex is disposed before the exception is thrown, because a constructor that
				// throws leaves no object whose Dispose could release it.
				throw new MutexIsOwnedException(ex);
			}
		}

		public void Dispose()
		{
			// The first call flips the flag from 0 to 1; second and later calls see 1 and return
			// at once.
			if (Interlocked.Exchange(ref disposed, 1) == 1)
				return;

			_mutex.Dispose();
		}
	}
}
