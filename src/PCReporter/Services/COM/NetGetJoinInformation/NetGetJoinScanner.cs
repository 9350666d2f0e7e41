/*
 * Reports how this machine is joined by calling netapi32 through P/Invoke. GetDomainJoinStatus
 * checks the Azure AD (Entra) join first and runs the classic domain check only when that returns
 * false, so a machine passing both checks is reported as Entra. Each check catches and logs its
 * own exceptions and returns false on failure. A failing call therefore makes the overall result
 * fall through to None instead of throwing.
 */
using System;
using System.Security;
using PCReporter.Services.Logging;
using PCReporter.Common.Enums;
using System.Runtime.InteropServices;

namespace PCReporter.Services.COM.NetGetJoinInformation
{
	public class NetGetJoinScanner
	{
		/// <summary>
		/// A null server queries the local machine; the domain name buffer it hands back must be
		/// released with NetApiBufferFree.
		/// </summary>
		[DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "NetGetJoinInformation")]
		private static extern Int32 NetGetJoinInformation(
			string server,
			out IntPtr domain,
			out NetJoinStatus status
		);

		[DllImport("netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern int NetGetAadJoinInformation(string tenantId, out IntPtr joinInfo);

		/// <summary>
		/// The AAD join buffer has its own release function and is not freed with NetApiBufferFree.
		/// </summary>
		[DllImport("netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern void NetFreeAadJoinInformation(IntPtr joinInfo);

		[DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
		private static extern Int32 NetApiBufferFree(IntPtr Buffer);

		/// <summary>
		/// Only NetSetupDomainName counts as domain-joined; workgroup, unjoined and unknown all
		/// yield false.
		/// </summary>
		public enum NetJoinStatus : int
		{
			NetSetupUnknownStatus = 0,
			NetSetupUnjoined = 1,
			NetSetupWorkgroupName = 2,
			NetSetupDomainName = 3,
		}

		/// <summary>
		/// Sequential layout matches the native structure field by field, so PtrToStructure reads
		/// each field in order and turns the LPWStr pointers into managed strings.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct DSREG_JOIN_INFO
		{
			public int joinType;
			public IntPtr pJoinCertificate;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string DeviceId;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string IdpDomain;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string TenantId;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string JoinUserEmail;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string TenantDisplayName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string MdmEnrollmentUrl;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string MdmTermsOfUseUrl;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string MdmComplianceUrl;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string UserSettingSyncUrl;
			public IntPtr pUserInfo;
		}

		/// <summary>
		/// Zero is the NET_API_STATUS value NetGetJoinInformation returns on success.
		/// </summary>
		private const Int32 NERR_Success = 0;

		public static DomainJoinStatus GetDomainJoinStatus()
		{
			if (IsAADJoined())
			{
				return DomainJoinStatus.Entra;
			}

			if (IsDomainJoined())
			{
				return DomainJoinStatus.Domain;
			}

			return DomainJoinStatus.None;
		}

		private static bool IsDomainJoined()
		{
			// Starts false, so an exception or a non-success code leaves the machine counted as
			// not domain-joined.
			bool status = false;
			try
			{
				IntPtr domain;
				NetJoinStatus joinStatus;
				var result = NetGetJoinInformation(null, out domain, out joinStatus);
				// The buffer is freed before the result is examined, so it is released on both the
				// success and the failure path.
				if (domain != IntPtr.Zero)
				{
					NetApiBufferFree(domain);
				}

				if (result == NERR_Success)
				{
					status = joinStatus == NetJoinStatus.NetSetupDomainName;
					LoggingService.Instance.Info($"Check for domain join status using NetGetJoinInformation returned {joinStatus}", EventID.NET_JOIN_INFORMATION_TEST, nameof(IsDomainJoined));
				}
				else
				{
					LoggingService.Instance.Info("Check for domain join status using NetGetJoinInformation returned non-succes code", EventID.NET_JOIN_INFORMATION_TEST, nameof(IsDomainJoined));
				}
			}
			catch (Exception ex)
			{
				LoggingService.Instance.ErrorLogAndReport("Check for domain join status using NetGetJoinInformation failed", ex, EventID.NET_JOIN_INFORMATION_TEST, nameof(IsDomainJoined));
			}

			return status;
		}

		private static bool IsAADJoined()
		{
			bool status = false;
			try
			{
				NetFreeAadJoinInformation(IntPtr.Zero);
				IntPtr pJoinInfo;
				int ret = NetGetAadJoinInformation(null, out pJoinInfo);
				LoggingService.Instance.Info($"Check for aad join status using NetGetAadJoinInformation returned {ret}", EventID.NET_JOIN_INFORMATION_TEST, nameof(IsAADJoined));
				// A device that is not joined gets no buffer.
				if (ret == 0 && pJoinInfo != IntPtr.Zero)
				{
					// The structure is copied out before the buffer is freed, because the native
					// strings are gone once it is released.
					DSREG_JOIN_INFO joinInfo = (DSREG_JOIN_INFO)Marshal.PtrToStructure(pJoinInfo, typeof(DSREG_JOIN_INFO));
					NetFreeAadJoinInformation(pJoinInfo);
					// Struct Equals compares every field, so any non-default field, such as a
					// nonzero joinType or a non-null DeviceId, makes the device count as joined.
					status = joinInfo.Equals(default(DSREG_JOIN_INFO)) == false;
					LoggingService.Instance.Info($"NetGetAadJoinInformation check returned isAadJoined={status}", EventID.NET_JOIN_INFORMATION_TEST, nameof(IsAADJoined));
				}
			}
			catch (Exception ex)
			{
				LoggingService.Instance.ErrorLogAndReport("Check for aad join status using NetGetAadJoinInformation failed", ex, EventID.NET_JOIN_INFORMATION_TEST, nameof(IsAADJoined));
			}

			return status;
		}
	}
}
