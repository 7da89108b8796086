// Stand-in for Windows accounts: .NET's WindowsIdentity, WindowsPrincipal, SecurityIdentifier,
// NTAccount and IdentityNotMappedException work on Windows only. Just the members that ps_calls
// uses; the current account is the logged-on account of the directory stand-in
// (directory_services.cs), and its groups are that entry's memberOf. .NET's WellKnownSidType stays.
using System;
using System.Buffers.Binary;
using System.DirectoryServices;
using System.Linq;
using System.Text;

namespace System.Security.Principal
{
	public class SecurityIdentifier
	{
		private string m_sid;

		// BuiltinBackupOperatorsSid is S-1-5-32-551, AccountDomainAdminsSid the domain's SID
		// followed by -512.
		public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
		{
			switch (sidType)
			{
			case WellKnownSidType.BuiltinBackupOperatorsSid:
				m_sid = "S-1-5-32-551";
				break;
			case WellKnownSidType.AccountDomainAdminsSid:
				m_sid = domainSid.m_sid + "-512";
				break;
			default:
				throw new ArgumentException("The stand-in does not know the well-known SID " + sidType);
			}
		}

		public SecurityIdentifier(string sddlForm)
		{
			m_sid = sddlForm;
		}

		// The binary form: revision, count of sub-authorities, a 48-bit big-endian identifier
		// authority, then each sub-authority as 32 bits little-endian.
		public SecurityIdentifier(byte[] binaryForm, int offset)
		{
			long authority = 0;
			for (int i = 0; i < 6; i++)
			{
				authority = (authority << 8) | binaryForm[offset + 2 + i];
			}
			StringBuilder stringBuilder = new StringBuilder($"S-{binaryForm[offset]}-{authority}");
			for (int i = 0; i < binaryForm[offset + 1]; i++)
			{
				stringBuilder.Append("-").Append(BinaryPrimitives.ReadUInt32LittleEndian(binaryForm.AsSpan(offset + 8 + 4 * i)));
			}
			m_sid = stringBuilder.ToString();
		}

		// The binary form of a SID's text, as the directory hands objectSid back.
		internal static byte[] binary_form(string sid)
		{
			string[] parts = sid.Split('-');
			byte[] binary = new byte[8 + 4 * (parts.Length - 3)];
			binary[0] = byte.Parse(parts[1]);
			binary[1] = (byte)(parts.Length - 3);
			long authority = long.Parse(parts[2]);
			for (int i = 0; i < 6; i++)
			{
				binary[2 + i] = (byte)(authority >> (8 * (5 - i)));
			}
			for (int i = 3; i < parts.Length; i++)
			{
				BinaryPrimitives.WriteUInt32LittleEndian(binary.AsSpan(8 + 4 * (i - 3)), uint.Parse(parts[i]));
			}
			return binary;
		}

		// "BUILTIN\<sAMAccountName>" for a builtin SID, else "<the domain's first DC>\<sAMAccountName>",
		// from the directory entry that holds the SID.
		public NTAccount Translate(Type targetType)
		{
			string dn = directory_data.find_sid(m_sid);
			if (dn == null)
			{
				throw new IdentityNotMappedException("Some or all identity references could not be translated.");
			}
			string domain = m_sid.StartsWith("S-1-5-32-") ? "BUILTIN" : directory_data.domain_of(dn).Split(',')[0].Substring(3).ToUpper();
			return new NTAccount(domain + "\\" + directory_data.attribute(dn, "sAMAccountName")[0]);
		}

		public override string ToString()
		{
			return m_sid;
		}
	}

	public class IdentityNotMappedException : Exception
	{
		public IdentityNotMappedException(string message) : base(message)
		{
		}
	}

	public class NTAccount
	{
		private string m_name;

		public NTAccount(string name)
		{
			m_name = name;
		}

		public override string ToString()
		{
			return m_name;
		}
	}

	public class WindowsIdentity
	{
		internal string m_dn;

		public static WindowsIdentity GetCurrent()
		{
			return new WindowsIdentity { m_dn = directory_data.logged_on };
		}

		public bool IsSystem
		{
			get { return directory_data.attribute(m_dn, "objectSid").Contains("S-1-5-18"); }
		}
	}

	public class WindowsPrincipal
	{
		private WindowsIdentity m_identity;

		public WindowsPrincipal(WindowsIdentity ntIdentity)
		{
			m_identity = ntIdentity;
		}

		// True when one of the account's memberOf groups has that SID.
		public bool IsInRole(SecurityIdentifier sid)
		{
			return directory_data.attribute(m_identity.m_dn, "memberOf")
				.Any(group => directory_data.has_entry(group) && directory_data.attribute(group, "objectSid").Contains(sid.ToString(), StringComparer.OrdinalIgnoreCase));
		}
	}
}
