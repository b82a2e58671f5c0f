/*
 * Keeps a licensed process in contact with a license server and marks the license ConnectionLost
 * when valid replies stop arriving. ValidationSession builds a request from a type byte, the
 * client id, a random 8-byte nonce, the instance GUID and the session key, and sends it through
 * KeyedCipher. It accepts a reply only if it decrypts to those same 8 nonce bytes. ChannelSession
 * sends the same request over a WCF channel and keeps a static registry of sessions keyed by
 * string. Each accepted reply refreshes lastResponseTime; once it is older than timeoutSeconds,
 * the session stops its timer, starts the refresh timer and passes its stored validator to
 * ValidationSession.ProcessMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Assemblies;
using LicenseRuntime;

namespace EmbeddedLicensing
{
    internal partial class EmbeddedLicenseProvider : LicenseProvider
    {
		private partial class TimerGuard
		{
			/// <summary>
			/// Sets up the flag and the lock object that HandleTimerElapsed needs before its first
			/// callback.
			/// </summary>
			static TimerGuard()
			{
				timerDisposed = false;
				auygREIT1X = new object();
			}

			/// <summary>
			/// The lock together with timerDisposed lets the body run at most once, even when timer
			/// callbacks overlap, and only while b4TICXI0Ht is true.
			/// </summary>
			internal static void HandleTimerElapsed(object state)
			{
				lock (auygREIT1X)
				{
					if (!timerDisposed && b4TICXI0Ht)
					{
						timerDisposed = true;
						tEExKPsaYL(true);
						DisposeSharedTimer();
					}
				}
			}

			/// <summary>
			/// Calling this again after the field has been cleared does nothing, because the null
			/// check skips Dispose.
			/// </summary>
			public static void DisposeSharedTimer()
			{
				if (idsgN3mGfa != null)
				{
					((Timer)idsgN3mGfa).Dispose();
				}
				idsgN3mGfa = null;
			}
		}

		internal class ValidationSession
		{
			/// <summary>
			/// lastResponseTime starts at construction, so the first timeout is counted from when
			/// the session is created.
			/// </summary>
			public ValidationSession(ulong clientId, byte[] sessionKey, Guid instanceId, int timeoutSeconds, string cipherKey, int pollIntervalMs, LicenseValidator validator)
			{
				this.clientId = clientId;
				this.sessionKey = sessionKey;
				this.instanceId = instanceId;
				this.timeoutSeconds = timeoutSeconds;
				this.cipherKey = cipherKey;
				this.pollIntervalMs = pollIntervalMs;
				this.validator = validator;
				lastResponseTime = DateTime.Now;
			}

			/// <summary>
			/// When tDqe5F5tpM is set, it shows the text held in NNsgdDEAbZ. If b0weHUIUB4 is also
			/// set, it first may start a 30000 ms timer and calls BK8x5qMLCQ on the main window
			/// handle, ignoring any failure. The validation timer is started in every case.
			/// </summary>
			internal static void ProcessMessage(object state)
			{
				LicenseValidator licenseValidator = (LicenseValidator)state;
				if (licenseValidator.tDqe5F5tpM)
				{
					string message = (string)licenseValidator.NNsgdDEAbZ;
					if (licenseValidator.b0weHUIUB4)
					{
						if (RSZIWUij5m)
						{
							vImJVPKVuLvJ1yJfli.Tlr7WbrWVR = new Timer(new TimerCallback(new vImJVPKVuLvJ1yJfli().CBN7C2y2TX), null, uLmIloAJm5, 30000);
						}
						try
						{
							BK8x5qMLCQ(Process.GetCurrentProcess().MainWindowHandle, false);
						}
						catch
						{
						}
					}
					ShowMessage(message);
				}
				LicenseHandler.StartValidationTimer();
				if (licenseValidator.b0weHUIUB4)
				{
					try
					{
						IwqxqIAkAl(ejSxAdsH7d(), 1);
					}
					catch
					{
					}
				}
			}

			/// <summary>
			/// Change(-1, -1) stops further callbacks before Dispose. ActiveSession is cleared even
			/// when there was no timer.
			/// </summary>
			public void StopHeartbeat()
			{
				if (HeartbeatTimer != null)
				{
					try
					{
						HeartbeatTimer.Change(-1, -1);
						HeartbeatTimer.Dispose();
						HeartbeatTimer = null;
					}
					catch
					{
					}
				}
				ActiveSession = null;
			}

			/// <summary>
			/// Sends a type-2 request. With a 16-byte session key the request is 49 bytes: byte 0
			/// is the type, bytes 1–8 the client id, 9–16 the nonce, 17–32 the instance GUID and
			/// 33–48 the key.
			/// </summary>
			internal void SendHeartbeat()
			{
				try
				{
					byte[] clientBytes = BitConverter.GetBytes(clientId);
					RandomNumberGenerator random = RandomNumberGenerator.Create();
					byte[] nonce = new byte[8];
					random.GetBytes(nonce);
					byte[] request = new byte[33 + sessionKey.Length];
					request[0] = 2;
					Array.Copy(clientBytes, 0, request, 1, 8);
					Array.Copy(nonce, 0, request, 9, 8);
					Array.Copy(instanceId.ToByteArray(), 0, request, 17, 16);
					Array.Copy(sessionKey, 0, request, 33, sessionKey.Length);
					KeyedCipher cipher = new KeyedCipher(cipherKey);
					byte[] response = cipher.KKMgFalkHa(request);
					// A reply shorter than 8 bytes is ignored, so lastResponseTime stays unchanged
					// and the timeout keeps running.
					if (response != null && response.Length >= 8)
					{
						byte[] decrypted = new byte[0];
						SymmetricAlgorithm algorithm = CryptoProvider.StringTable.CreateCipher();
						algorithm.Mode = CipherMode.CBC;
						ICryptoTransform decryptor = algorithm.CreateDecryptor(aesKey, aesIv);
						MemoryStream memoryStream = new MemoryStream();
						CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);
						cryptoStream.Write(response, 0, response.Length);
						// If the padding is wrong, FlushFinalBlock throws. The outer catch
						// swallows this, so a bad reply counts as no reply.
						cryptoStream.FlushFinalBlock();
						decrypted = memoryStream.ToArray();
						memoryStream.Close();
						cryptoStream.Close();
						// The reply is accepted only if it decrypts to exactly 8 bytes that pass
						// l9txiDrJDo against the nonce from offset 0.
						if (decrypted != null && decrypted.Length == 8 && l9txiDrJDo(decrypted, nonce, 0, 0, 8))
						{
							lastResponseTime = DateTime.Now;
						}
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// The timeout is checked before any request is sent. With timeoutSeconds 60 and the
			/// last accepted reply 61 s ago, 61 &gt; 60, so the status is downgraded and this tick
			/// sends nothing.
			/// </summary>
			internal void OnHeartbeatTimer(object state)
			{
				if ((DateTime.Now - lastResponseTime).TotalSeconds > timeoutSeconds)
				{
					// With statusOverride set, the status is written directly. Otherwise HDD
					// updates the fallback status and ExternalAssembly updates the active status.
					// Any other location changes neither.
					if (LicenseHandler.GetLicense().statusOverride)
					{
						LicenseHandler.GetLicense().status = LicenseStatus.LicenseStatus.ConnectionLost;
					}
					else
					{
						if (LicenseHandler.GetLicense().GetSession() == AssemblyLocation.HDD)
						{
							LicenseHandler.GetLicense().SetFallbackStatus(LicenseStatus.LicenseStatus.ConnectionLost);
						}
						if (LicenseHandler.GetLicense().GetSession() == AssemblyLocation.ExternalAssembly)
						{
							LicenseHandler.GetLicense().SetActiveStatus(LicenseStatus.LicenseStatus.ConnectionLost);
						}
					}
					// The heartbeat is stopped before the refresh timer starts and ProcessMessage
					// runs, so this session sends no further requests.
					StopHeartbeat();
					LicenseHandler.StartRefreshTimer();
					ProcessMessage(validator);
					return;
				}
				try
				{
					byte[] clientBytes = BitConverter.GetBytes(clientId);
					RandomNumberGenerator random = RandomNumberGenerator.Create();
					byte[] nonce = new byte[8];
					random.GetBytes(nonce);
					byte[] request = new byte[33 + sessionKey.Length];
					// Type 1 marks a regular heartbeat tick. SendHeartbeat uses type 2 with the
					// same layout.
					request[0] = 1;
					Array.Copy(clientBytes, 0, request, 1, 8);
					Array.Copy(nonce, 0, request, 9, 8);
					Array.Copy(instanceId.ToByteArray(), 0, request, 17, 16);
					Array.Copy(sessionKey, 0, request, 33, sessionKey.Length);
					KeyedCipher cipher = new KeyedCipher(cipherKey);
					byte[] response = cipher.KKMgFalkHa(request);
					if (response != null && response.Length >= 8)
					{
						byte[] decrypted = new byte[0];
						SymmetricAlgorithm algorithm = CryptoProvider.StringTable.CreateCipher();
						algorithm.Mode = CipherMode.CBC;
						ICryptoTransform decryptor = algorithm.CreateDecryptor(aesKey, aesIv);
						MemoryStream memoryStream = new MemoryStream();
						CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);
						cryptoStream.Write(response, 0, response.Length);
						cryptoStream.FlushFinalBlock();
						decrypted = memoryStream.ToArray();
						memoryStream.Close();
						cryptoStream.Close();
						if (decrypted != null && decrypted.Length == 8 && l9txiDrJDo(decrypted, nonce, 0, 0, 8))
						{
							lastResponseTime = DateTime.Now;
						}
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Static, so at most one session is referenced here. StopHeartbeat clears it.
			/// </summary>
			internal static object ActiveSession;

			internal Timer HeartbeatTimer;

			private ulong clientId;

			private byte[] sessionKey;

			private int timeoutSeconds;

			private string cipherKey;

			private DateTime lastResponseTime;

			private Guid instanceId;

			private int pollIntervalMs;

			private object validator;
		}

		internal class ChannelSession
		{
			/// <summary>
			/// Each instance gets a new GUID string as SessionId. This is the id passed to
			/// NotifyConnectionChanged on timeout.
			/// </summary>
			public ChannelSession(ulong clientId, byte[] sessionKey, Guid instanceId, int timeoutSeconds, string licenseKey, int pollIntervalMs, LicenseValidator validator, IPayloadTransformService channel, ChannelFactory<IPayloadTransformService> channelFactory)
			{
				SessionId = Guid.NewGuid().ToString();
				this.clientId = clientId;
				this.sessionKey = sessionKey;
				this.instanceId = instanceId;
				this.timeoutSeconds = timeoutSeconds;
				this.licenseKey = licenseKey;
				this.pollIntervalMs = pollIntervalMs;
				pendingMessage = validator;
				this.channel = channel;
				lastResponseTime = DateTime.Now;
				this.channelFactory = channelFactory;
			}

			private static void ProcessPendingMessage(object message)
			{
				ValidationSession.ProcessMessage(message);
			}

			/// <summary>
			/// The lock on the registry keeps the foreach from seeing the dictionary change
			/// mid-loop through the other locked methods.
			/// </summary>
			internal static void StopAllTimers()
			{
				lock (sessionRegistry)
				{
					foreach (KeyValuePair<string, ChannelSession> keyValuePair in sessionRegistry)
					{
						keyValuePair.Value.StopPollTimer();
					}
				}
			}

			internal static void StopTimer(object key)
			{
				lock (sessionRegistry)
				{
					if (sessionRegistry.ContainsKey((string)key))
					{
						sessionRegistry[(string)key].StopPollTimer();
					}
				}
			}

			internal static int SessionCount()
			{
				return sessionRegistry.Count;
			}

			/// <summary>
			/// Closes every channel before clearing, unlike ClearSessions, which drops the entries
			/// without closing them.
			/// </summary>
			internal static void DisposeAllSessions()
			{
				lock (sessionRegistry)
				{
					foreach (KeyValuePair<string, ChannelSession> keyValuePair in sessionRegistry)
					{
						keyValuePair.Value.CloseChannel();
					}
					sessionRegistry.Clear();
				}
			}

			internal static void RemoveSession(object key)
			{
				lock (sessionRegistry)
				{
					if (sessionRegistry.ContainsKey((string)key))
					{
						sessionRegistry[(string)key].CloseChannel();
						sessionRegistry.Remove((string)key);
					}
				}
			}

			internal static void ClearSessions()
			{
				lock (sessionRegistry)
				{
					sessionRegistry.Clear();
				}
			}

			/// <summary>
			/// Dictionary.Add throws ArgumentException if the key is already registered.
			/// </summary>
			internal static void AddSession(object key, object session)
			{
				sessionRegistry.Add((string)key, (ChannelSession)session);
			}

			public void StopPollTimer()
			{
				if (PollTimer != null)
				{
					try
					{
						PollTimer.Change(-1, -1);
						PollTimer.Dispose();
						PollTimer = null;
					}
					catch
					{
					}
				}
			}

			/// <summary>
			/// A faulted channel is aborted, because Close on a faulted channel throws. A Close
			/// that fails also falls back to Abort. The finally block nulls channel, so the next
			/// SendMessage reopens it.
			/// </summary>
			internal void CloseChannel()
			{
				IChannel iChannel = null;
				try
				{
					if (channel != null)
					{
						iChannel = (IChannel)channel;
						if (iChannel.State != CommunicationState.Faulted)
						{
							iChannel.Close();
						}
						else
						{
							iChannel.Abort();
						}
					}
				}
				catch
				{
					if (iChannel != null)
					{
						iChannel.Abort();
					}
				}
				finally
				{
					channel = null;
				}
			}

			/// <summary>
			/// isConnecting makes SendMessage return while a channel is being created. If the
			/// current factory fails, a new one is built from Binding, EndpointUrl and, if set,
			/// Credentials, and it replaces the old factory. If both attempts fail, channel keeps
			/// its previous value.
			/// </summary>
			internal void OpenChannel()
			{
				isConnecting = true;
				try
				{
					channel = channelFactory.CreateChannel();
				}
				catch
				{
					try
					{
						ChannelFactory<IPayloadTransformService> newFactory = new ChannelFactory<IPayloadTransformService>(Binding, new EndpointAddress(new Uri(EndpointUrl)));
						if (Credentials != null)
						{
							newFactory.Credentials.Windows.ClientCredential = Credentials;
						}
						channelFactory = newFactory;
						channel = channelFactory.CreateChannel();
					}
					catch
					{
					}
				}
				isConnecting = false;
			}

			internal static void SendToAllSessions(object message)
			{
				lock (sessionRegistry)
				{
					foreach (KeyValuePair<string, ChannelSession> keyValuePair in sessionRegistry)
					{
						keyValuePair.Value.SendMessage(message);
					}
				}
			}

			internal static void SendToSession(object message, object key)
			{
				lock (sessionRegistry)
				{
					if (sessionRegistry.ContainsKey((string)key))
					{
						sessionRegistry[(string)key].SendMessage(message);
					}
				}
			}

			/// <summary>
			/// A boxed true selects request type 2. Anything else, including null, selects type 1.
			/// </summary>
			internal void SendMessage(object incomingData)
			{
				// Returning here also skips the timeout check below for this call.
				if (isConnecting)
				{
					return;
				}
				if (channel == null)
				{
					OpenChannel();
				}
				if (channel != null)
				{
					try
					{
						byte[] clientBytes = BitConverter.GetBytes(clientId);
						RandomNumberGenerator random = RandomNumberGenerator.Create();
						byte[] nonce = new byte[8];
						random.GetBytes(nonce);
						byte[] request = new byte[33 + sessionKey.Length];
						if (incomingData is bool && (bool)incomingData)
						{
							request[0] = 2;
						}
						else
						{
							request[0] = 1;
						}
						Array.Copy(clientBytes, 0, request, 1, 8);
						Array.Copy(nonce, 0, request, 9, 8);
						Array.Copy(instanceId.ToByteArray(), 0, request, 17, 16);
						Array.Copy(sessionKey, 0, request, 33, sessionKey.Length);
						byte[] response = ((IPayloadTransformService)channel).Transform(request);
						// The response is read as a 4-byte length, a signature of that length, and
						// then the payload. A 100-byte response with prefix 64 gives a 64-byte
						// signature and a 100 − 4 − 64 = 32-byte payload.
						if (response != null && response.Length >= 8 && LicenseValidator.IsLicenseValid(response))
						{
							MemoryStream memoryStream = new MemoryStream(response);
							BinaryReader reader = new BinaryReader(memoryStream);
							memoryStream.Position = 0L;
							byte[] signature = reader.ReadBytes(reader.ReadInt32());
							byte[] payload = reader.ReadBytes((int)(memoryStream.Length - 4 - signature.Length));
							reader.Close();
							// Payload bytes 0–7 must match the nonce and bytes 8–23 the instance
							// GUID, so replies to older requests or other instances are not
							// accepted.
							if (l9txiDrJDo(nonce, payload, 0, 0, 8) && l9txiDrJDo(instanceId.ToByteArray(), payload, 0, 8, 16))
							{
								lastResponseTime = DateTime.Now;
							}
						}
					}
					catch
					{
						// On any failure the channel is closed and reopened, so the next call uses
						// a fresh channel.
						try
						{
							CloseChannel();
						}
						catch
						{
						}
						try
						{
							OpenChannel();
						}
						catch
						{
						}
					}
				}
				// This runs even when no channel could be opened, so an unreachable server still
				// reaches the timeout.
				if ((DateTime.Now - lastResponseTime).TotalSeconds > timeoutSeconds)
				{
					if (LicenseHandler.GetLicense().statusOverride)
					{
						LicenseHandler.GetLicense().status = LicenseStatus.LicenseStatus.ConnectionLost;
					}
					else
					{
						if (LicenseHandler.GetLicense().GetSession() == AssemblyLocation.HDD)
						{
							LicenseHandler.GetLicense().SetFallbackStatus(LicenseStatus.LicenseStatus.ConnectionLost);
						}
						if (LicenseHandler.GetLicense().GetSession() == AssemblyLocation.ExternalAssembly)
						{
							LicenseHandler.GetLicense().SetActiveStatus(LicenseStatus.LicenseStatus.ConnectionLost);
						}
					}
					StopPollTimer();
					// The registry entry stays in place. Only its poll timer is stopped here.
					LicenseHandler.NotifyConnectionChanged(SessionId);
					LicenseHandler.StartRefreshTimer();
					ProcessPendingMessage(pendingMessage);
				}
			}

			/// <summary>
			/// Static and shared by all sessions. Every method except AddSession and SessionCount
			/// takes its lock.
			/// </summary>
			private static Dictionary<string, ChannelSession> sessionRegistry = new Dictionary<string, ChannelSession>();

			internal Timer PollTimer;

			private ulong clientId;

			private byte[] sessionKey;

			private int timeoutSeconds;

			private string licenseKey;

			private DateTime lastResponseTime;

			private Guid instanceId;

			private int pollIntervalMs;

			/// <summary>
			/// Held as object and cast to IPayloadTransformService or IChannel where used.
			/// </summary>
			private object channel;

			private object pendingMessage;

			private ChannelFactory<IPayloadTransformService> channelFactory;

			internal Binding Binding;

			internal NetworkCredential Credentials;

			internal string EndpointUrl;

			internal string SessionId;

			private bool isConnecting;
		}

		/// <summary>
		/// Holds a timeout and a retry interval, both in seconds.
		/// </summary>
		private class ConnectionSettings
		{
			internal int TimeoutSeconds;

			internal int RetryIntervalSeconds;
		}

		private partial class AssemblyWatcher
		{
			public AssemblyWatcher(LicenseValidator messageSource, Assembly watchedAssembly)
			{
				this.watchedAssembly = watchedAssembly;
				this.messageSource = messageSource;
			}

			/// <summary>
			/// Disposes CheckTimer if set, then clears the static ActiveWatcher.
			/// </summary>
			public void StopWatching()
			{
				if (CheckTimer != null)
				{
					CheckTimer.Dispose();
				}
				ActiveWatcher = null;
			}

			internal static object ActiveWatcher;

			internal Timer CheckTimer;

			internal object ReportedState;

			private bool isWatching;

			private object messageSource;

			private object watchedAssembly;
		}
    }
}
