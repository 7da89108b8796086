// Stand-in for Active Directory, which can't be had here (.NET's System.DirectoryServices types
// throw PlatformNotSupportedException off Windows): DirectoryEntry, DirectorySearcher,
// UserPrincipal and Domain with just the members that ps_calls uses. They answer from the data
// file directory.json beside the program, or from the file that the environment variable
// PS_EXEC_DIRECTORY_DATA names: the logged-on account's distinguished name, and the directory's
// entries by distinguished name, each attribute a list of strings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;

namespace System.DirectoryServices
{
	internal static class directory_data
	{
		private static Dictionary<string, Dictionary<string, List<string>>> s_entries;

		private static string s_logged_on;

		private static void load()
		{
			if (s_entries != null)
			{
				return;
			}
			string path = Environment.GetEnvironmentVariable("PS_EXEC_DIRECTORY_DATA") ?? Path.Combine(AppContext.BaseDirectory, "directory.json");
			JsonElement root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
			s_logged_on = root.GetProperty("loggedOn").GetString();
			s_entries = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);
			foreach (JsonProperty entry in root.GetProperty("entries").EnumerateObject())
			{
				s_entries[entry.Name] = entry.Value.EnumerateObject().ToDictionary(attribute => attribute.Name,
					attribute => attribute.Value.EnumerateArray().Select(value => value.GetString()).ToList(), StringComparer.OrdinalIgnoreCase);
			}
		}

		public static string logged_on
		{
			get
			{
				load();
				return s_logged_on;
			}
		}

		public static bool has_entry(string dn)
		{
			load();
			return s_entries.ContainsKey(dn);
		}

		// The entry of a distinguished name; a name with no entry throws, as a failed bind does.
		public static Dictionary<string, List<string>> entry(string dn)
		{
			if (!has_entry(dn))
			{
				throw new DirectoryServicesCOMException("There is no such object on the server: " + dn);
			}
			return s_entries[dn];
		}

		public static List<string> attribute(string dn, string name)
		{
			return entry(dn).TryGetValue(name, out List<string> values) ? values : new List<string>();
		}

		// The distinguished name of the entry whose objectSid is sid, or null.
		public static string find_sid(string sid)
		{
			load();
			return s_entries.Keys.FirstOrDefault(dn => attribute(dn, "objectSid").Contains(sid, StringComparer.OrdinalIgnoreCase));
		}

		// "CN=Jo,CN=Users,DC=corp,DC=example" gives "DC=corp,DC=example".
		public static string domain_of(string dn)
		{
			return string.Join(",", dn.Split(',').Where(part => part.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase)));
		}
	}

	public class DirectoryServicesCOMException : Exception
	{
		public DirectoryServicesCOMException(string message) : base(message)
		{
		}
	}

	public class PropertyValueCollection : List<object>
	{
		public object Value
		{
			get { return (Count == 1) ? this[0] : ((Count == 0) ? null : ToArray()); }
		}
	}

	public class PropertyCollection
	{
		private string m_dn;

		public PropertyCollection(string dn)
		{
			m_dn = dn;
		}

		// objectSid values come back in the SID's binary form, every other attribute as its strings.
		public PropertyValueCollection this[string name]
		{
			get
			{
				PropertyValueCollection values = new PropertyValueCollection();
				foreach (string value in directory_data.attribute(m_dn, name))
				{
					values.Add(name.Equals("objectSid", StringComparison.OrdinalIgnoreCase) ? SecurityIdentifier.binary_form(value) : value);
				}
				return values;
			}
		}
	}

	public class DirectoryEntry
	{
		private string m_dn;

		// path is "LDAP://<distinguished name>".
		public DirectoryEntry(string path)
		{
			m_dn = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
			directory_data.entry(m_dn);
		}

		// The first RDN of the distinguished name, such as "CN=Organization Management".
		public string Name
		{
			get { return m_dn.Split(',')[0].Trim(); }
		}

		public PropertyCollection Properties
		{
			get { return new PropertyCollection(m_dn); }
		}
	}

	public class SearchResult
	{
		public PropertyCollection Properties { get; set; }
	}

	public class DirectorySearcher
	{
		private DirectoryEntry m_entry;

		public DirectorySearcher(DirectoryEntry entry)
		{
			m_entry = entry;
		}

		// With no filter set, the search finds the search root itself.
		public SearchResult FindOne()
		{
			return new SearchResult { Properties = m_entry.Properties };
		}
	}
}

namespace System.DirectoryServices.AccountManagement
{
	public class UserPrincipal
	{
		public string DistinguishedName { get; set; }

		public SecurityIdentifier Sid { get; set; }

		// The logged-on account.
		public static UserPrincipal Current
		{
			get
			{
				string dn = directory_data.logged_on;
				return new UserPrincipal { DistinguishedName = dn, Sid = new SecurityIdentifier(directory_data.attribute(dn, "objectSid")[0]) };
			}
		}
	}
}

namespace System.DirectoryServices.ActiveDirectory
{
	public enum DirectoryContextType
	{
		Domain
	}

	public class DirectoryContext
	{
		public DirectoryContext(DirectoryContextType contextType, string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public class Domain
	{
		private string m_dn;

		private Domain(string dn)
		{
			directory_data.entry(dn);
			m_dn = dn;
		}

		// "corp.example" is the entry "DC=corp,DC=example"; an empty name (this machine has no DNS
		// domain) means the logged-on account's domain.
		public static Domain GetDomain(DirectoryContext context)
		{
			if (string.IsNullOrEmpty(context.Name))
			{
				return new Domain(directory_data.domain_of(directory_data.logged_on));
			}
			return new Domain(string.Join(",", context.Name.Split('.').Select(part => "DC=" + part)));
		}

		public static Domain GetCurrentDomain()
		{
			return GetDomain(new DirectoryContext(DirectoryContextType.Domain, null));
		}

		// The domain one DC= up, where the directory holds it.
		public Domain Parent
		{
			get
			{
				int comma = m_dn.IndexOf(',');
				if (comma < 0 || !directory_data.has_entry(m_dn.Substring(comma + 1)))
				{
					return null;
				}
				return new Domain(m_dn.Substring(comma + 1));
			}
		}

		public DirectoryEntry GetDirectoryEntry()
		{
			return new DirectoryEntry("LDAP://" + m_dn);
		}
	}
}
