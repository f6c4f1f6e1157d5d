using System;

namespace DortaLia
{
	internal static class cleaner
	{
		public static void CleanAllExceptUSBStick(ref string userdom)
		{
			try
			{
				bool flag = userdom == null;
				if (flag)
				{
					userdom = "";
				}
				bool flag2 = userdom != "";
				if (flag2)
				{
					cleaner.CleanNFC(ref userdom);
					cleaner.CleanBluetooth(ref userdom);
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void CleanAllExceptNFC(ref string userdom)
		{
			try
			{
				bool flag = userdom == null;
				if (flag)
				{
					userdom = "";
				}
				bool flag2 = userdom != "";
				if (flag2)
				{
					cleaner.CleanUSBStick(ref userdom);
					cleaner.CleanBluetooth(ref userdom);
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void CleanAllExceptBluetooth(ref string userdom)
		{
			try
			{
				bool flag = userdom == null;
				if (flag)
				{
					userdom = "";
				}
				bool flag2 = userdom != "";
				if (flag2)
				{
					cleaner.CleanUSBStick(ref userdom);
					cleaner.CleanNFC(ref userdom);
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void CleanUSBStick(ref string userdom)
		{
			bool flag = userdom == null;
			if (flag)
			{
				userdom = "";
			}
			bool flag2 = userdom != "";
			if (flag2)
			{
				try
				{
					string registryRW_STR = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\ts", true, false);
					bool flag3 = registryRW_STR == null;
					if (flag3)
					{
						registryRW_STR = "";
					}
					bool flag4 = registryRW_STR.Trim() != "";
					if (flag4)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\ts", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string registryRW_STR2 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\Action", true, false);
					bool flag5 = registryRW_STR2 == null;
					if (flag5)
					{
						registryRW_STR2 = "";
					}
					bool flag6 = registryRW_STR2.Trim() != "";
					if (flag6)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\Action", true, false, "");
					}
				}
				catch (Exception ex2)
				{
				}
				try
				{
					string registryRW_STR3 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\TokenPath", true, false);
					bool flag7 = registryRW_STR3 == null;
					if (flag7)
					{
						registryRW_STR3 = "";
					}
					bool flag8 = registryRW_STR3.Trim() != "";
					if (flag8)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\TokenPath", true, false, "");
					}
				}
				catch (Exception ex3)
				{
				}
			}
		}

		public static void CleanNFC(ref string userdom)
		{
			bool flag = userdom == null;
			if (flag)
			{
				userdom = "";
			}
			bool flag2 = userdom != "";
			if (flag2)
			{
				try
				{
					string registryRW_STR = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\ts", true, false);
					bool flag3 = registryRW_STR == null;
					if (flag3)
					{
						registryRW_STR = "";
					}
					bool flag4 = registryRW_STR.Trim() != "";
					if (flag4)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\ts", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string registryRW_STR2 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\Action", true, false);
					bool flag5 = registryRW_STR2 == null;
					if (flag5)
					{
						registryRW_STR2 = "";
					}
					bool flag6 = registryRW_STR2.Trim() != "";
					if (flag6)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\Action", true, false, "");
					}
				}
				catch (Exception ex2)
				{
				}
				try
				{
					string registryRW_STR3 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\serial", true, false);
					bool flag7 = registryRW_STR3 == null;
					if (flag7)
					{
						registryRW_STR3 = "";
					}
					bool flag8 = registryRW_STR3.Trim() != "";
					if (flag8)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\serial", true, false, "");
					}
				}
				catch (Exception ex3)
				{
				}
			}
		}

		private static void CleanBluetooth(ref string userdom)
		{
			bool flag = userdom == null;
			if (flag)
			{
				userdom = "";
			}
			bool flag2 = userdom != "";
			if (flag2)
			{
				try
				{
					string registryRW_STR = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\ts", true, false);
					bool flag3 = registryRW_STR == null;
					if (flag3)
					{
						registryRW_STR = "";
					}
					bool flag4 = registryRW_STR.Trim() != "";
					if (flag4)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\ts", true, false, "");
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					string registryRW_STR2 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\Action", true, false);
					bool flag5 = registryRW_STR2 == null;
					if (flag5)
					{
						registryRW_STR2 = "";
					}
					bool flag6 = registryRW_STR2.Trim() != "";
					if (flag6)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\Action", true, false, "");
					}
				}
				catch (Exception ex2)
				{
				}
				try
				{
					string registryRW_STR3 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\devicename", true, false);
					bool flag7 = registryRW_STR3 == null;
					if (flag7)
					{
						registryRW_STR3 = "";
					}
					bool flag8 = registryRW_STR3.Trim() != "";
					if (flag8)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\devicename", true, false, "");
					}
				}
				catch (Exception ex3)
				{
				}
				try
				{
					string registryRW_STR4 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\address", true, false);
					bool flag9 = registryRW_STR4 == null;
					if (flag9)
					{
						registryRW_STR4 = "";
					}
					bool flag10 = registryRW_STR4.Trim() != "";
					if (flag10)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\address", true, false, "");
					}
				}
				catch (Exception ex4)
				{
				}
				try
				{
					string registryRW_STR5 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\service", true, false);
					bool flag11 = registryRW_STR5 == null;
					if (flag11)
					{
						registryRW_STR5 = "";
					}
					bool flag12 = registryRW_STR5.Trim() != "";
					if (flag12)
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\service", true, false, "");
					}
				}
				catch (Exception ex5)
				{
				}
				string[] array = new string[]
				{
					"devices",
					"presence"
				};
				for (int i = 0; i < array.Length; i = checked(i + 1))
				{
					string text = array[i];
					try
					{
						string registryRW_STR6 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\" + text, true, false);
						bool flag13 = registryRW_STR6 == null;
						if (flag13)
						{
							registryRW_STR6 = "";
						}
						bool flag14 = registryRW_STR6.Trim() != "";
						if (flag14)
						{
							PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\" + text, true, false, "");
						}
					}
					catch (Exception ex6)
					{
					}
				}
			}
		}
	}
}
