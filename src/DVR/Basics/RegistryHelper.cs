using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace DVR.Basics
{
	/// <summary>
	/// Every operation catches its own exceptions and passes them to ShowErrorMessage, which shows
	/// them in a message box only when ShowError is set; failures give null, the default, false or 0.
	/// </summary>
	public class RegistryHelper
	{
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
    private static extern int RegCreateKey(uint keyBase, 
      string keyName, out IntPtr keyHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegOpenKeyA(uint hKey, string lpSubKey, 
      ref IntPtr phkResult);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(IntPtr keyBase, string valueName,
      IntPtr reserved, RegistryValueKind type, ref int data, int rawDataLength);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegCloseKey(IntPtr keyHandle);

    private bool _showError = false;
		private string _subKey = @"SOFTWARE\";
    private RegistryKey _baseRegistryKey = Registry.LocalMachine;
    private RegistryRights _accessRights;

    private RegistryHelper()
    {
    }

    public RegistryHelper(RegistryKey key, string subkey)
    {
      _baseRegistryKey = key;
      this.SubKey = subkey;
      _accessRights = RegistryRights.ExecuteKey;
    }

    public RegistryHelper(RegistryKey key, string subkey, RegistryRights accessRights)
    {
      _baseRegistryKey = key;
      this.SubKey = subkey;
      _accessRights = accessRights;
    }

		public bool ShowError
		{
			get{ return _showError;}
			set{_showError = value; }
		}

		public string SubKey
		{
			get{ return _subKey; }
			set{_subKey = value; }
		}
		public RegistryKey BaseRegistryKey
		{
			get { return _baseRegistryKey ;}
			set { _baseRegistryKey = value;}
		}

		/// <summary>
		/// A string value is returned as is; for a multi-string the first entry is returned. A
		/// missing value, another type or an empty multi-string throws inside the try and yields
		/// null.
		/// </summary>
		public string Read(string KeyName)
		{
			// Opening the registry key
      RegistryKey rk = _baseRegistryKey.OpenSubKey(_subKey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey);
			// Open failed, return null
			if (rk == null) return null;
			try
			{
        // If the RegKey exists I get its value
        // or null is returned.              
        if (rk.GetValue(KeyName) is string)
          return (string)rk.GetValue(KeyName);
        return ((string[])rk.GetValue(KeyName))[0];
      }

			catch(System.Exception e)
			{
				// AAAAARGH, an error !
				ShowErrorMessage(e, "Reading registry " + KeyName);
				return null;
			}
			finally
			{
				rk.Close();
			}
		}
    /// <summary>
    /// Only DWORD values, read back as int, are returned; strings, QWORDs and missing values give
    /// defaultValue.
    /// </summary>
    public int ReadInt(string KeyName, int defaultValue)
    {
      // Opening the registry key
      RegistryKey rk = _baseRegistryKey.OpenSubKey(_subKey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey);
      // Open failed, return the default
      if (rk == null) return defaultValue;
      try
      {
        // If the RegKey exists I get its value
        // or the default is returned.              
        if (rk.GetValue(KeyName) is int   )
          return (int)rk.GetValue(KeyName);
      }

      catch (System.Exception e)
      {
        // AAAAARGH, an error !
        ShowErrorMessage(e, "Reading registry " + KeyName);
        return defaultValue;
      }
      finally
      {
        rk.Close();
      }
      return defaultValue;
    }
    /// <summary>
    /// CreateSubKey creates the subkey path if it is absent; SetValue picks the value kind from the
    /// .NET type of value.
    /// </summary>
    public bool Write(string KeyName, object value)
		{
			try
			{
        // Setting
        RegistryKey rk = _baseRegistryKey ;
        RegistryKey sk1 = rk.CreateSubKey(_subKey);
        // Save the value
        using (sk1)
          sk1.SetValue(KeyName, value);

        rk.Close();
				return true;
			}

			catch(System.Exception e)
			{
				// AAAAARGH, an error !
        ShowErrorMessage(e, "Writing registry " + KeyName);
				return false;
			}
		}

    /// <summary>
    /// Sets a DWORD-Entry in the registry. The key must already exist
    /// </summary>
    public bool SetExistingInt(string KeyName, object value)
    {
      try
      {
        // Non-int values write nothing but still return true.
        if (value is int)
        {
          // The predefined current-user handle, so this method ignores _baseRegistryKey and always
          // writes below the current user.
          uint HKEY_CURRENT_USER = 0x80000001;
          IntPtr hKey = IntPtr.Zero;
          int i = (int)value;
          // Win32 return codes are not checked, so true means only that no exception occurred,
          // even if the key could not be opened.
          RegOpenKeyA(HKEY_CURRENT_USER, this._subKey, ref hKey);
          // 4 is the byte length of a DWORD.
          RegSetValueEx(hKey, KeyName, IntPtr.Zero, RegistryValueKind.DWord, ref i, 4);
          RegCloseKey(hKey);
        }
        return true;
      }
      catch(System.Exception e)
      {
        // AAAAARGH, an error !
        ShowErrorMessage(e, "Writing registry " + KeyName);
        return false;
      }
    }

    /// <summary>
    /// Removes the value KeyName from the subkey, creating the subkey first if it is absent; a
    /// missing value throws and gives false.
    /// </summary>
    public bool DeleteKey(string KeyName)
		{
			try
			{
        // First I need to open it
        RegistryKey rk = _baseRegistryKey.CreateSubKey(_subKey);
				if (rk == null) return true;				
				
				using (rk)
					rk.DeleteValue(KeyName);
        return true;
			}

			catch(System.Exception e)
			{
				// AAAAARGH, an error !
				ShowErrorMessage(e, "Deleting SubKey " + _subKey);
				return false;
			}
		}

		public bool DeleteSubKeyTree()
		{
			try
			{
				// Setting
				RegistryKey rk = _baseRegistryKey;
				// A missing subkey counts as success.
				RegistryKey existing = rk.OpenSubKey(_subKey);
				if(existing != null)
				{
					existing.Close();
					rk.DeleteSubKeyTree(_subKey);
				}
				return true;
			}

			catch(System.Exception e)
			{
				// AAAAARGH, an error !
				ShowErrorMessage(e, "Deleting SubKey " + _subKey);
				return false;
			}
		}
		public int SubKeyCount()
		{
			try
			{
				// Setting
				RegistryKey rk = _baseRegistryKey.OpenSubKey(_subKey);
				// A missing subkey gives 0, the same result as an empty subkey or an error.
				if(rk != null)
          using (rk)
            return rk.SubKeyCount;
        return 0;
			}

			catch(System.Exception e)
			{
				// AAAAARGH, an error !
				ShowErrorMessage(e, "Retriving subkeys of " + _subKey);
				return 0;
			}
		}
		
		public int ValueCount()
		{
			try
			{
				// Setting
				RegistryKey rk = _baseRegistryKey.OpenSubKey(_subKey);
				if(rk != null)
          using (rk)
            return rk.ValueCount;
        return 0;
			}

			catch(System.Exception e)
			{
				// AAAAARGH, an error !
				ShowErrorMessage(e, "Retriving keys of " + _subKey);
				return 0;
			}
		}

      private void ShowErrorMessage(System.Exception e, string Title)
      {
        if (_showError)
          System.Windows.Forms.MessageBox.Show(e.Message, Title,
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      }
    }
}
