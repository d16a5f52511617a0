/*
 * Holds a login and password pair; the constructor rejects null for either value, so both
 * properties are non-null once constructed.
 */
using System;

namespace COMServer.Analytics.AnalyticServer
{
	/// <summary>
	/// Информация о пользователе
	/// </summary>
	public class Credential
	{
		public string Login { get; }
		public string Password { get; }

		public Credential(string login, string password)
		{
			Login = login ?? throw new ArgumentNullException(nameof(login));
			Password = password ?? throw new ArgumentNullException(nameof(password));
		}
	}
}
