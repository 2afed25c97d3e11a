/*
 * Gets Google OAuth user credentials from client secrets embedded in the entry assembly, retrying
 * authorization when it takes too long. GetCredentialsAsync runs up to three TryAuthorizeAsync
 * attempts, each raced against a 300-second delay. The first attempt to finish in time supplies
 * the credential, which is kept in a static field and refreshed if its access token has expired.
 * Three timeouts end in GoogleAuthConnectionException.
 */
using System;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using System.IO;
using Google.Apis.Util.Store;
using System.Reflection;
using System.Threading;

namespace GoogleHelper
{
	public class GoogleHelper
	{
		/// <summary>
		/// Shared by all callers; each call clears it and then overwrites it with the new result.
		/// </summary>
		static UserCredential Credential = null;
		public static async Task<UserCredential> GetCredentialsAsync(string credentialsResourceName, string userToAuthorize, string[] scopes)
		{
			Utils.Logger.Trace("GoogleHelper.GetCredentialsAsync begin");
			int maxAttemptCount = 3;
			int currentAttempt = 0;
			int secondsToWaitBetweenAttempts = 300;
			Credential = null;
			while (true)
			{
				Utils.Logger.Trace("GoogleHelper.GetCredentialsAsync: attemptCount is {0}", currentAttempt);
				var cancellationTokenSource = new CancellationTokenSource();
				var task = TryAuthorizeAsync(credentialsResourceName, userToAuthorize, scopes, cancellationTokenSource.Token);
				// A timed-out attempt is cancelled, which releases its local listener before the
				// next attempt starts.
				var firstCompletedTask = await Task.WhenAny(task, Task.Delay(secondsToWaitBetweenAttempts * 1000));
				// An attempt that faults also finishes first, so task.Result rethrows its error
				// wrapped in an AggregateException instead of retrying.
				if (firstCompletedTask == task)
				{
					Utils.Logger.Error("GoogleHelper.GetCredentialsAsync: attempt {0} success, got credentials.", currentAttempt);
					Credential = task.Result;
					break;
				}
				else
				{
					Utils.Logger.Error("GoogleHelper.GetCredentialsAsync: attempt {0} timeout, trying again", currentAttempt);
					currentAttempt++;
					Utils.Logger.Trace("GoogleHelper.GetCredentialsAsync: task status after {0} seconds of waiting is {1}", secondsToWaitBetweenAttempts, task.Status);
					cancellationTokenSource.Cancel();
					// Attempts 0, 1 and 2 each time out, and the counter reaches 3, so the worst
					// case waits about 900 seconds before throwing.
					if (currentAttempt == maxAttemptCount)
					{
						Utils.Logger.Error("GoogleHelper.GetCredentialsAsync: max attempt count reached.");
						throw new GoogleAuthConnectionException("GoogleHelper.GetCredentialsAsync: max attempt count reached.");
					}
				}
			}

			// A failed refresh is only logged, and the expired credential is still returned.
			if ((Credential != null) && (Credential.Token.IsExpired(Google.Apis.Util.SystemClock.Default)))
			{
				Utils.Logger.Trace("GoogleHelper.GetCredentialsAsync: access token expired, refresh token");
				if (await Credential.RefreshTokenAsync(CancellationToken.None))
				{
					Utils.Logger.Trace("GoogleHelper.GetCredentialsAsync: RefreshTokenAsync true");
				}
				else
				{
					Utils.Logger.Warn("GoogleHelper.GetCredentialsAsync: RefreshTokenAsync false");
				}
			}
			Utils.Logger.Trace("GoogleHelper.GetCredentialsAsync end");
			return Credential;
		}

		private static async Task<UserCredential> TryAuthorizeAsync(string credentialsResourceName, string userToAuthorize, string[] scopes, CancellationToken cancellationToken)
		{
			Assembly assembly = Assembly.GetEntryAssembly();
			using (Stream stream = assembly.GetManifestResourceStream(credentialsResourceName))
			{
				// Tokens are cached per userToAuthorize in a data store named after the running
				// executable without its extension, so "App.exe" uses "App".
				return await GoogleWebAuthorizationBroker.AuthorizeAsync(
					GoogleClientSecrets.Load(stream).Secrets,
					scopes,
					userToAuthorize,
					cancellationToken,
					new FileDataStore(System.IO.Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName)));
			}
		}
	}

	/// <summary>
	/// Thrown only after every authorization attempt has timed out.
	/// </summary>
	public class GoogleAuthConnectionException : InvalidOperationException
	{
		public GoogleAuthConnectionException(string message) : base(message) { }
	}
}
