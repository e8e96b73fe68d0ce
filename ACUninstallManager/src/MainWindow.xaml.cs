/*
 * Declares native bindings and an encryptor for log files. The uninstall libraries (service, HAL,
 * device, process-kill) each get distinct C# names for their shared UninstallCount and
 * UninstallResult exports. A fan-control service library and the console session query are also
 * bound. SecureAES reads a storage file, encrypts it with AES-CBC and PKCS7 padding, and writes
 * the ciphertext as a timestamped .logE file in a fixed temp folder.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.ServiceProcess;
using Windows.Storage;
using System.Threading.Tasks;
using System.Security.Principal;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using System.Windows;
using System.Windows.Controls;

namespace ACUninstallManager
{
	/// <summary>
	/// Each library is loaded on the first call to one of its imports, so a missing DLL surfaces as
	/// DllNotFoundException at that call rather than at startup.
	/// </summary>
	class dllLoader
	{
		/// <summary>
		/// EntryPoint is needed because several DLLs export the same names; without it the C#
		/// methods would clash.
		/// </summary>
		[DllImport(@"dll\ServiceUninstall.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
		public static extern int ServiceCount();
		[DllImport(@"dll\ServiceUninstall.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
		public static extern int ServiceResult();
		[DllImport(@"dll\ServiceUninstall.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool WiseUninstall();//Wise移除

		[DllImport(@"dll\HalUninstall.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
		public static extern int HalCount();
		[DllImport(@"dll\HalUninstall.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
		public static extern int HalResult();
		[DllImport(@"dll\HalUninstall.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool WiseHalUninstall();//Hal

		[DllImport(@"dll\DeviceUninstall.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
		public static extern int DeviceCount();
		[DllImport(@"dll\DeviceUninstall.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
		public static extern int DeviceResult();
		[DllImport(@"dll\DeviceUninstall.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool WiseDevicesUninstall();//Device

		[DllImport(@"dll\KillProcess.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
		public static extern int KillProcessCount();
		[DllImport(@"dll\KillProcess.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
		public static extern int KillProcessResult();

		[DllImport(@"dll\UninstallFanCtrlSvcLib.dll", EntryPoint = "uninstallFanControlService", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool UninstallFanControlService();

		[DllImport("kernel32.dll")]
		public static extern uint WTSGetActiveConsoleSessionId();
	}

	public class SecureAES
	{
		/// <summary>
		/// The key and IV are base64 text; the key must decode to a valid AES length and the IV to
		/// 16 bytes. Any failure, including bad input or I/O, yields false instead of an exception.
		/// </summary>
		public async Task<bool> EncryptAesFileAsync(Windows.Storage.StorageFile fileForEncryption, string aesKey256, string iv16lenght)
		{
			try
			{
				IBuffer keyBuffer = Convert.FromBase64String(aesKey256).AsBuffer();
				IBuffer iv = Convert.FromBase64String(iv16lenght).AsBuffer();

				SymmetricKeyAlgorithmProvider symProvider = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesCbcPkcs7);
				CryptographicKey symmetricKey = symProvider.CreateSymmetricKey(keyBuffer);

				// The whole file is read into memory; the source file is left unchanged.
				IBuffer buffMsg = await FileIO.ReadBufferAsync(fileForEncryption);

				IBuffer buffEncrypted = CryptographicEngine.Encrypt(symmetricKey, buffMsg, iv);

				string LocalTemp = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
				// The application folder is used only if it already lies inside the temp
				// subfolder; otherwise the path is rebuilt under LocalApplicationData.
				if (!LocalTemp.Contains("AppData\\Local\\Temp\\{EA96AA9C-93AD-4BB9-A539-41D62F18EDB7}"))
				{
					LocalTemp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\{EA96AA9C-93AD-4BB9-A539-41D62F18EDB7}\\";
				}
				if (!Directory.Exists(LocalTemp))
				{
					Directory.CreateDirectory(LocalTemp);
				}
				StorageFolder encryFolder = await StorageFolder.GetFolderFromPathAsync(LocalTemp);
				var dirfile = DateTime.Now.ToString("yyyyMMdd-HHmmss");
				// Names resolve to the second, so two calls in the same second reuse one name and
				// ReplaceExisting overwrites the earlier file.
				StorageFile encryFile = await encryFolder.CreateFileAsync("ACUTLog_" + dirfile + ".logE", CreationCollisionOption.ReplaceExisting);
				await FileIO.WriteBufferAsync(encryFile, buffEncrypted);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
