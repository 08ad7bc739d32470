using System;
using Microsoft.Win32;

namespace Evritra.MetricCollectionSDK.Services
{
	// This class encapsulates registry accesses
	internal sealed class RegistryAccess
	{
		private const string MetricCollectionSDKRegistrySubKey = @"SOFTWARE\Evritra\MetricCollectionSDK";

		/// <summary>
		/// Reads the int from the SDK's own key, HKEY_LOCAL_MACHINE first and then
		/// HKEY_CURRENT_USER.
		/// </summary>
		internal static int? ReadIntValueFromRegistry(string name)
		{
			return ReadIntValueFromRegistry(name, null, true, false);
		}

		internal static int? ReadIntValueFromRegistry(string name, string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			// Registry values other than a DWORD fail the int? cast and count as not found.
			int? result = null;

			// first check HKEY_LOCAL_MACHINE
			string skey = GetKeyName(subkey, SubKeyIsAbsolutePath);

			RegistryKey regKey = null;
			try
			{
				if (TryHKLM)
				{
					regKey = Registry.LocalMachine.OpenSubKey(skey);
					if (null != regKey)
					{
						result = regKey.GetValue(name) as int?;
						if (result.HasValue == true)
						{
							// A machine-wide value wins over any per-user value of the same name.
							return result.Value;
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}

			// no HKEY_LOCAL_MACHINE value found, so check HKEY_CURRENT_USER
			RegistryKey regKey2 = null;
			try
			{
				regKey2 = Registry.CurrentUser.OpenSubKey(skey);
				if (null != regKey2)
				{
					result = regKey2.GetValue(name) as int?;
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey2)
				{
					regKey2.Close();
				}
			}
			// null when neither hive holds an int value
			return result;
		}

		internal static bool SetIntValueInRegistry(string name, int value)
		{
			return SetIntValueInRegistry(name, value, null, true, false);
		}
	
		internal static bool SetIntValueInRegistry(string name, int value, bool TryHKLM)
		{
			return SetIntValueInRegistry(name, value, null, TryHKLM, false);
		}

		internal static bool SetIntValueInRegistry(string name, int value, string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			bool retVal = false;
			// The key may come from either hive, so the value lands in HKEY_CURRENT_USER whenever
			// HKEY_LOCAL_MACHINE cannot be written.
			RegistryKey regKey = CreateSubKey(subkey, TryHKLM, SubKeyIsAbsolutePath);
			try
			{
				if (null != regKey)
				{
					regKey.SetValue(name, value, RegistryValueKind.DWord);
					retVal = true;
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}
			
			// False only when no key could be opened or created or SetValue threw.
			return retVal;
		}

		internal static string ReadStringValueFromRegistry(string name)
		{
			return ReadStringValueFromRegistry(name, null, true, false);
		}
	
		internal static string ReadStringValueFromRegistry(string name, bool TryHKLM)
		{
			return ReadStringValueFromRegistry(name, null, TryHKLM, false);
		}

		internal static string ReadStringValueFromRegistry(string name, string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			// A value of another kind, such as a DWORD, reads as null and falls through to
			// HKEY_CURRENT_USER.
			string retVal = null;

			// first check HKEY_LOCAL_MACHINE
			string skey = GetKeyName(subkey, SubKeyIsAbsolutePath);

			RegistryKey regKey = null;
			try
			{
				if (TryHKLM)
				{
					regKey = Registry.LocalMachine.OpenSubKey(skey);
					if (null != regKey)
					{
						retVal = regKey.GetValue(name) as string;
					}
				
					if (null != retVal)
					{
						return retVal;
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}

			// no HKEY_LOCAL_MACHINE value found, so check HKEY_CURRENT_USER
			RegistryKey regKey2 = null;
			try
			{
				regKey2 = Registry.CurrentUser.OpenSubKey(skey);
				if (null != regKey2)
				{
					retVal = regKey2.GetValue(name) as string;
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey2)
				{
					regKey2.Close();
				}
			}

			// Null when neither hive holds a string value of that name.
			return retVal;
		}


		// if successful, the array has one element for each name that was passed, each element is either current value or null for that name
		// if unsuccessful, the returned array is null
		internal static string[] ReadStringValuesFromRegistry(string[] names)
		{
			return ReadStringValuesFromRegistry(names, null, true, false);
		}
	
		internal static string[] ReadStringValuesFromRegistry(string[] names, bool TryHKLM)
		{
			return ReadStringValuesFromRegistry(names, null, TryHKLM, false);
		}

		// if successful, the array has one element for each name that was passed, each element is either current value or null for that name
		// if unsuccessful, the returned array is null
		internal static string[] ReadStringValuesFromRegistry(string[] names, string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			// the "retVal" list allocation is delayed until we know we need it
			System.Collections.Generic.List<String> retVal = null;

			// first check HKEY_LOCAL_MACHINE
			string skey = GetKeyName(subkey, SubKeyIsAbsolutePath);

			RegistryKey regKey = null;
			try
			{
				if (TryHKLM)
				{
					regKey = Registry.LocalMachine.OpenSubKey(skey);
					if (null != regKey)
					{
						retVal = new System.Collections.Generic.List<String>();
						// HKEY_LOCAL_MACHINE wins as a whole set: one non-null value there returns
						// the entire array, and the other names stay null instead of being filled
						// in from HKEY_CURRENT_USER.
						foreach (String s in names)
						{
							retVal.Add(regKey.GetValue(s) as String);
						}
						foreach (String s in retVal)
						{
							if (s != null)
							{
								return retVal.ToArray();
							}
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}

			// no HKEY_LOCAL_MACHINE value found, so check HKEY_CURRENT_USER
			RegistryKey regKey2 = null;
			try
			{
				regKey2 = Registry.CurrentUser.OpenSubKey(skey);
				if (null != retVal && null != regKey2)
				{
					// Drops the all-null results read from HKEY_LOCAL_MACHINE so that the
					// HKEY_CURRENT_USER read starts fresh and stays aligned with names. With no
					// HKEY_CURRENT_USER key they stay, one null per name.
					retVal.Clear();
				}

				if (null != regKey2)
				{
					if (null == retVal)
					{
						retVal = new System.Collections.Generic.List<String>();
					}
					foreach (String s in names)
					{
						retVal.Add(regKey2.GetValue(s) as String);
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey2)
				{
					regKey2.Close();
				}
			}

			if (null != retVal)
			{
				return retVal.ToArray();
			}
			else
			{
				return null;
			}
		}

		internal static string[] ReadStringValueNamesFromRegistry(string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			return ReadKeyOrValueNamesFromRegistry(subkey, TryHKLM, SubKeyIsAbsolutePath, false);
		}

		internal static string[] ReadSubKeyNamesFromRegistry(string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			return ReadKeyOrValueNamesFromRegistry(subkey, TryHKLM, SubKeyIsAbsolutePath, true);
		}
		internal static bool SetStringValueInRegistry(string name, string value)
		{
			return SetStringValueInRegistry(name, value, null, true ,false);
		}
	
		internal static bool SetStringValueInRegistry(string name, string value, bool TryHKLM)
		{
			return SetStringValueInRegistry(name, value, null, TryHKLM, false);
		}

		internal static bool SetStringValueInRegistry(string name, string value, string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			bool retVal = false;
			RegistryKey regKey = CreateSubKey(subkey, TryHKLM, SubKeyIsAbsolutePath);
			try
			{
				if (null != regKey)
				{
					regKey.SetValue(name, value);
					retVal = true;
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}
			
			return retVal;
		}
		// the two arrays passed must have equal count of items, and each
		// element of each array must correspond to an element of the other at the same array index
		internal static bool SetStringValuesInRegistry(string[] names, string[] values)
		{
			return SetStringValuesInRegistry(names, values, null, true);
		}
	
		internal static bool SetStringValuesInRegistry(string[] names, string[] values, bool TryHKLM)
		{
			return SetStringValuesInRegistry(names, values, null, TryHKLM);
		}

		// the two arrays passed must have equal count of items, and each
		// element of each array must correspond to an element of the other at the same array index
		internal static bool SetStringValuesInRegistry(string[] names, string[] values, string subkey, bool TryHKLM)
		{
			bool retVal = false;
			RegistryKey regKey = CreateSubKey(subkey, TryHKLM, false);
			try
			{
				if (null != regKey)
				{
					// Indexes values by the length of names, so a shorter values array throws and
					// the method returns false after the earlier names are already written.
					for (int x = 0; x < names.Length; x++)
					{
						if (values[x] != null)
						{
							regKey.SetValue(names[x], values[x]);
						}
						else
						{
							// A null value is stored as an empty string because SetValue does not
							// accept null.
							regKey.SetValue(names[x], "");
						}
					}
					retVal = true;
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}
			
			return retVal;
		}
		
		
		internal static bool DeleteStringValueInRegistry(string name, string subkey, bool TryHKLM)
		{
			bool retVal = false;
			string skey = GetKeyName(subkey, false);
			RegistryKey regKey = null;
			
			try
			{
				if (TryHKLM)
				{
					regKey = Registry.LocalMachine.OpenSubKey(skey, true);
					if (null != regKey)
					{
						// DeleteValue throws when the name is missing, so retVal stays false for
						// that hive.
						regKey.DeleteValue(name);
						retVal = true;
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}

			// no HKEY_LOCAL_MACHINE value found, so check HKEY_CURRENT_USER
			RegistryKey regKey2 = null;
			try
			{
				// Runs even when the HKEY_LOCAL_MACHINE delete succeeded, so both hives lose the
				// value.
				regKey2 = Registry.CurrentUser.OpenSubKey(skey, true);
				if (null != regKey2)
				{
					regKey2.DeleteValue(name);
					retVal = true;
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey2)
				{
					regKey2.Close();
				}
			}
			
			return retVal;
		}
		
		
		internal static bool DeleteRegistrySubKey(string name, string subkey)
		{
			bool retVal = false;
			string skey = GetKeyName(subkey, false);
			RegistryKey regKey = null;
			
			try
			{
				regKey = Registry.LocalMachine.OpenSubKey(skey, true);
				if (null != regKey)
				{
					// Deletes the whole subtree under the SDK key in both hives; a failure in the
					// second hive resets retVal to false even if the first one succeeded.
					regKey.DeleteSubKeyTree(name);
					retVal = true;
				}
			}
			catch
			{
				retVal = false;
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}

			// no HKEY_LOCAL_MACHINE value found, so check HKEY_CURRENT_USER
			RegistryKey regKey2 = null;
			try
			{
				regKey2 = Registry.CurrentUser.OpenSubKey(skey, true);
				if (null != regKey2)
				{
					regKey2.DeleteSubKeyTree(name);
					retVal = true;
				}
			}
			catch
			{
				retVal = false;
			}
			finally
			{
				if (null != regKey2)
				{
					regKey2.Close();
				}
			}
			
			return retVal;
		}
		
		
		private static String[] ReadKeyOrValueNamesFromRegistry(string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath, bool GetSubKeys)
		{
			string skey = GetKeyName(subkey, SubKeyIsAbsolutePath);
			
			RegistryKey regKey = null;
			try
			{
				if (TryHKLM)
				{
					regKey = Registry.LocalMachine.OpenSubKey(skey);
					if (null != regKey)
					{
						String[] items = null;
						if (GetSubKeys)
						{
							items = regKey.GetSubKeyNames();
						}
						else
						{
							items = regKey.GetValueNames();
						}
						
						// An empty list in HKEY_LOCAL_MACHINE falls through to HKEY_CURRENT_USER
						// instead of being returned.
						if (items != null && 0 < items.Length)
						{
							return items;
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey)
				{
					regKey.Close();
				}
			}

			RegistryKey regKey2 = null;
			try
			{
				regKey2 = Registry.CurrentUser.OpenSubKey(skey);
				if (null != regKey2)
				{
					String[] items = null;
					if (GetSubKeys)
					{
						items = regKey2.GetSubKeyNames();
					}
					else
					{
						items = regKey2.GetValueNames();
					}
					
					if (items != null && 0 < items.Length)
					{
						return items;
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (null != regKey2)
				{
					regKey2.Close();
				}
			}

			return null;
		}
		
		/// <summary>
		/// A relative subkey is placed under the SDK root; null or empty means the root itself. An
		/// absolute path is used as given.
		/// </summary>
		private static string GetKeyName(string subkey, bool SubKeyIsAbsolutePath)
		{
			string keyName;
			if (SubKeyIsAbsolutePath)
			{
				keyName = subkey;
			}
			else
			{
				if (subkey != null && subkey.Length > 0)
				{
					keyName = MetricCollectionSDKRegistrySubKey + "\\" + subkey;
				}
				else
				{
					keyName = MetricCollectionSDKRegistrySubKey;
				}
			}
			
			return keyName;
		}
		
		
		private static RegistryKey CreateSubKey(string subkey, bool TryHKLM, bool SubKeyIsAbsolutePath)
		{
			// first check HKEY_LOCAL_MACHINE
			string skey = GetKeyName(subkey, SubKeyIsAbsolutePath);
			RegistryKey regKey = null;
			try
			{
				if (TryHKLM)
				{
					// CreateSubKey opens an existing key or creates it, and the result is
					// writable.
					regKey = Registry.LocalMachine.CreateSubKey(skey);
				}
			}
			catch (UnauthorizedAccessException)
			{
				// Writing to HKEY_LOCAL_MACHINE usually needs elevation, so without it the key
				// goes to the per-user hive.
				regKey = Registry.CurrentUser.CreateSubKey(skey);
			}
			catch
			{
			}

			// if we could not create it under HKEY_LOCAL_MACHINE, then create it under HKEY_CURRENT_USER
			try
			{
				if (null == regKey)
				{
					regKey = Registry.CurrentUser.CreateSubKey(skey);
				}
			}
			catch
			{
			}
						
			return regKey;
		}
	}
}
