/*
 * Clears per-user token bindings kept in the registry under HKLM\Software\MiteTia\CP, with one
 * subkey per token kind (USBStick, CardToken, Bluetooth) and per userdom. The three CleanAllExcept
 * methods each call the cleaners for the other two kinds, so a caller can keep one kind and wipe
 * the rest. Each cleaner reads a value through PlainHelper and passes an empty string to
 * set_RegistryRW_STR only when the read value is non-blank, so values that are already blank are
 * not rewritten. Errors are swallowed and nothing is reported back to the caller.
 */
using System;

namespace DortaLia
{
	internal static class cleaner
	{
		/// <summary>
		/// Clears the CardToken and Bluetooth values for userdom and leaves the USBStick values
		/// untouched. The outer try catches anything the cleaners themselves let through.
		/// </summary>
		public static void CleanAllExceptUSBStick(ref string userdom)
		{
			try
			{
				// Because userdom is passed by ref, a null is replaced with "" in the caller's
				// variable as well.
				if (userdom == null)
				{
					userdom = "";
				}
				// An empty userdom does nothing, so no path with an empty user segment is ever
				// built.
				if (userdom != "")
				{
					cleaner.CleanNFC(ref userdom);
					cleaner.CleanBluetooth(ref userdom);
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Clears the USBStick and Bluetooth values and keeps the CardToken values.
		/// </summary>
		public static void CleanAllExceptNFC(ref string userdom)
		{
			try
			{
				if (userdom == null)
				{
					userdom = "";
				}
				if (userdom != "")
				{
					cleaner.CleanUSBStick(ref userdom);
					cleaner.CleanBluetooth(ref userdom);
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Clears the USBStick and CardToken values and keeps the Bluetooth values.
		/// </summary>
		public static void CleanAllExceptBluetooth(ref string userdom)
		{
			try
			{
				if (userdom == null)
				{
					userdom = "";
				}
				if (userdom != "")
				{
					cleaner.CleanUSBStick(ref userdom);
					cleaner.CleanNFC(ref userdom);
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Blanks the ts, Action and TokenPath values under USBStick\&lt;userdom&gt;. Each value
		/// has its own read-check-write step.
		/// </summary>
		public static void CleanUSBStick(ref string userdom)
		{
			if (userdom == null)
			{
				userdom = "";
			}
			if (userdom != "")
			{
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\ts", true, false);
					if (value == null)
					{
						value = "";
					}
					// Trim makes a whitespace-only value count as blank. A value of "  " is
					// therefore left unchanged rather than rewritten.
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\ts", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				// Each value sits in its own try block. If the ts step throws, Action and
				// TokenPath are still attempted.
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\Action", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\Action", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\TokenPath", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\TokenPath", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Uses the same pattern as CleanUSBStick but works on the CardToken subkey, with the value
		/// names ts, Action and serial.
		/// </summary>
		public static void CleanNFC(ref string userdom)
		{
			if (userdom == null)
			{
				userdom = "";
			}
			if (userdom != "")
			{
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\ts", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\ts", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\Action", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\Action", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\serial", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\serial", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// This method is private, so it runs only through CleanAllExceptUSBStick and
		/// CleanAllExceptNFC. It blanks ts, Action, devicename, address and service, then devices
		/// and presence.
		/// </summary>
		private static void CleanBluetooth(ref string userdom)
		{
			if (userdom == null)
			{
				userdom = "";
			}
			if (userdom != "")
			{
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\ts", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\ts", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\Action", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\Action", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\devicename", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\devicename", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\address", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\address", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\service", true, false);
					if (value == null)
					{
						value = "";
					}
					if (value.Trim() != "")
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\service", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				// These two names go through the same read-check-clear step, but in a loop instead
				// of written out one by one.
				string[] valueNames = new string[]
				{
					"devices",
					"presence"
				};
				for (int i = 0; i < valueNames.Length; i = checked(i + 1))
				{
					string valueName = valueNames[i];
					// The try sits inside the loop. A failure on devices therefore does not skip
					// presence.
					try
					{
						string value = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\" + valueName, true, false);
						if (value == null)
						{
							value = "";
						}
						if (value.Trim() != "")
						{
							PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\" + valueName, true, false, "");
						}
					}
					catch (Exception ex)
					{
					}
				}
			}
		}
	}
}
