/*
 * Stores licence state as a set of flags, counters, a date and strings, each read and written
 * through its own getter and setter, and works out the effective status. Apart from plain storage,
 * the logic is in three places. ResolveStatus lets certain terminal values in status take priority
 * over pendingStatus while statusOverride is set. ReadLicenseText and WriteLicenseText run the
 * EmbeddedLicenseProvider load sequence under that provider's shared lock, and each swaps one
 * table string for another in opposite directions. LicenseAccessor gives static access to the
 * instance from LicenseHandler.GetLicense and to its resolved status.
 */
using LicenseRuntime;
using EmbeddedLicensing;
using Assemblies;
using LicenseAccess;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using LicenseCore;

namespace LicenseCore
{
	/// <summary>
	/// Apart from the status resolution and the licence-text round trip, every member is a direct
	/// read or write of one private field with no validation. Setting a flag here changes nothing
	/// else in the object.
	/// </summary>
	internal class LicenseManager2
	{
		private DateTime expirationDate;

		private bool registered;

		private bool trial;

		private int expirationDays;

		private int seats;

		private int executions;

		private int priority;

		private int revision;

		private bool blocked;

		private bool debugMode;

		private int runtime;

		private bool expired;

		private int globalTime;

		private int lifetime;

		private int instances;

		private bool locked;

		private bool networked;

		private bool metered;

		/// <summary>
		/// Declared as object but written only through the typed HardwareID setter, so the cast in
		/// the getter always yields a string or null.
		/// </summary>
		private object hardwareId;

		private object attributes;

		/// <summary>
		/// Value returned by ResolveStatus unless the override conditions below hold. Active and
		/// fallback statuses are only stored and returned, and nothing in this class reads them.
		/// </summary>
		private LicenseStatus.LicenseStatus pendingStatus;

		private LicenseStatus.LicenseStatus activeStatus;

		private LicenseStatus.LicenseStatus fallbackStatus;

		private AssemblyLocation session;

		private bool enabled;

		private object licenseServer;

		private bool floatingLicense;

		private object productKey;

		private bool synced;

		private bool verified;

		private bool revoked;

		private bool persistent;

		private bool offlineAllowed;

		private bool tamperDetected;

		private bool developer;

		/// <summary>
		/// Internal so other code can set it together with status. Only ResolveStatus reads either
		/// of these two fields here.
		/// </summary>
		internal bool statusOverride;

		internal LicenseStatus.LicenseStatus status;

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool GetFloatingLicense()
		{
			// Goes through the FloatingLicense property, so this method and the property always
			// share the floatingLicense field.
			return FloatingLicense;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetFloatingLicense(bool value)
		{
			FloatingLicense = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public string GetProductKey()
		{
			// productKey is set only by SetProductKey with a string, so this cast returns that
			// string or null.
			return (string)productKey;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetProductKey(string value)
		{
			productKey = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public LicenseStatus.LicenseStatus ResolveStatus()
		{
			// The override applies only when the flag is on and status is one of four terminal
			// values. For example, if status is Revoked and pendingStatus is Valid, the result is
			// Revoked. If status holds any other value, pendingStatus is returned even with the
			// flag set.
			if (statusOverride)
			{
				if (status == LicenseStatus.LicenseStatus.Expired
					|| status == LicenseStatus.LicenseStatus.Blocked
					|| status == LicenseStatus.LicenseStatus.Tampered
					|| status == LicenseStatus.LicenseStatus.Revoked)
				{
					return status;
				}
			}
			// Also reached when statusOverride is false, whatever status holds.
			return pendingStatus;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetPendingStatus(LicenseStatus.LicenseStatus value)
		{
			pendingStatus = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public LicenseStatus.LicenseStatus GetActiveStatus()
		{
			return activeStatus;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetActiveStatus(LicenseStatus.LicenseStatus value)
		{
			activeStatus = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public LicenseStatus.LicenseStatus GetFallbackStatus()
		{
			return fallbackStatus;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetFallbackStatus(LicenseStatus.LicenseStatus value)
		{
			fallbackStatus = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public AssemblyLocation GetSession()
		{
			return session;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetSession(AssemblyLocation value)
		{
			session = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsEnabled()
		{
			return enabled;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetEnabled(bool value)
		{
			enabled = value;
		}

		public bool FloatingLicense
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return floatingLicense;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				floatingLicense = value;
			}
		}

		public string LicenseServer
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return (string)licenseServer;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				licenseServer = value;
			}
		}

		public DateTime ExpirationDate
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return expirationDate;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				expirationDate = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsRegistered()
		{
			return registered;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetRegistered(bool value)
		{
			registered = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsTrial()
		{
			return trial;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetTrial(bool value)
		{
			trial = value;
		}

		public int ExpirationDays
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return expirationDays;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				expirationDays = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public int GetSeats()
		{
			return seats;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetSeats(int value)
		{
			seats = value;
		}

		public int Executions
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return executions;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				executions = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public int GetRevision()
		{
			return revision;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetRevision(int value)
		{
			revision = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsBlocked()
		{
			return blocked;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetBlocked(bool value)
		{
			blocked = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsDebugMode()
		{
			return debugMode;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetDebugMode(bool value)
		{
			debugMode = value;
		}

		public int Runtime
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return runtime;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				runtime = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsExpired()
		{
			return expired;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetExpired(bool value)
		{
			expired = value;
		}

		public int GlobalTime
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return globalTime;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				globalTime = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public int GetLifetime()
		{
			return lifetime;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetLifetime(int value)
		{
			lifetime = value;
		}

		public int Instances
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return instances;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				instances = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsLocked()
		{
			return locked;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetLocked(bool value)
		{
			locked = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsNetworked()
		{
			return networked;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetNetworked(bool value)
		{
			networked = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public string ReadLicenseText()
		{
			try
			{
				// The shared lock on the provider keeps the generate, initialise, load and reset
				// steps from interleaving with another read or write of the embedded text.
				lock (EmbeddedLicenseProvider.syncRoot)
				{
					// ReadLicenseText and WriteLicenseText run the same setup sequence in the same
					// order, so both work on a holder prepared the same way.
					EmbeddedLicenseProvider.GenerateActivationCode(true);
					EmbeddedLicenseProvider.TextHolder holder = null;
					EmbeddedLicenseProvider.Initialize(ref holder, null, true);
					EmbeddedLicenseProvider.Load(ref holder, GetType(), null);
					EmbeddedLicenseProvider.Reset(ref holder, null, true);
					// The provider calls can leave the holder null. A fresh TextHolder is used
					// instead so the next step has an object to read.
					if (holder == null)
					{
						holder = new EmbeddedLicenseProvider.TextHolder();
					}
					// Reverses the substitution WriteLicenseText makes on save. If Text is null,
					// the Replace call throws and the catch below turns it into an empty result.
					return ((string)holder.Text).Replace(CryptoProvider.StringTable.GetString(35022), CryptoProvider.StringTable.GetString(30034));
				}
			}
			catch
			{
			}
			// Returned when any step throws, so callers cannot tell a failure apart from stored
			// text that is empty.
			return "";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void WriteLicenseText(string value)
		{
			// When table flag 108 is set, the write is skipped entirely and nothing is loaded or
			// saved.
			if (CryptoProvider.StringTable.IsFlagSet(108))
			{
				return;
			}
			try
			{
				lock (EmbeddedLicenseProvider.syncRoot)
				{
					EmbeddedLicenseProvider.GenerateActivationCode(true);
					EmbeddedLicenseProvider.TextHolder holder = null;
					EmbeddedLicenseProvider.Initialize(ref holder, null, true);
					EmbeddedLicenseProvider.Load(ref holder, GetType(), null);
					EmbeddedLicenseProvider.Reset(ref holder, null, true);
					if (holder == null)
					{
						holder = new EmbeddedLicenseProvider.TextHolder();
					}
					// Swaps the strings in the direction opposite to ReadLicenseText, so text
					// written here and then read back comes out in its original form. A null value
					// throws at Replace, and the catch swallows it, so nothing is saved.
					holder.Text = value.Replace(CryptoProvider.StringTable.GetString(30034), CryptoProvider.StringTable.GetString(35022));
					// Save runs inside the same lock as the load, so the holder written back is
					// the one prepared above.
					EmbeddedLicenseProvider.Save(ref holder, GetType(), true, null);
				}
			}
			catch
			{
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsMetered()
		{
			return metered;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetMetered(bool value)
		{
			metered = value;
		}

		public string HardwareID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return (string)hardwareId;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				hardwareId = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public SortedList GetAttributes()
		{
			// Stored as object and set only through SetAttributes, so the cast returns the same
			// SortedList instance or null. The list is shared, not copied, so changes made by a
			// caller show up here.
			return (SortedList)attributes;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetAttributes(SortedList value)
		{
			attributes = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsSynced()
		{
			return synced;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetSynced(bool value)
		{
			synced = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsVerified()
		{
			return verified;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetVerified(bool value)
		{
			verified = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsRevoked()
		{
			return revoked;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetRevoked(bool value)
		{
			revoked = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsPersistent()
		{
			return persistent;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetPersistent(bool value)
		{
			persistent = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsOfflineAllowed()
		{
			return offlineAllowed;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetOfflineAllowed(bool value)
		{
			offlineAllowed = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsTamperDetected()
		{
			return tamperDetected;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetTamperDetected(bool value)
		{
			tamperDetected = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool IsDeveloper()
		{
			return developer;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetDeveloper(bool value)
		{
			developer = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public int GetPriority()
		{
			return priority;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SetPriority(int value)
		{
			priority = value;
		}
	}
}

namespace LicenseAccess
{
	/// <summary>
	/// Static entry point so callers can reach the licence object and its status without holding a
	/// reference.
	/// </summary>
	internal static class LicenseAccessor
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public static LicenseManager2 GetLicenseManager()
		{
			// Returns whatever LicenseHandler.GetLicense returns, with no caching here, so each
			// call fetches it again.
			return LicenseHandler.GetLicense();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public static LicenseStatus.LicenseStatus GetStatus()
		{
			// Fetches the licence object again on every call and applies the override rules in
			// ResolveStatus, rather than reading pendingStatus directly.
			return LicenseHandler.GetLicense().ResolveStatus();
		}
	}
}
