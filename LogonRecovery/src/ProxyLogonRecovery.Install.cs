using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static partial class ProxyLogonRecovery {
	private static void RemoveRun () {
		using (RegistryKey key = Registry.CurrentUser.OpenSubKey (RunKey, true)) {
			if (key != null && OwnedCommand (key.GetValue (RunName) as string)) {
				key.DeleteValue (RunName, false);
				key.Flush ();
			}
		}
	}

	private static object Install () {
		using (IDisposable ownership = ProxyOwnership.Acquire ()) {
			Directory.CreateDirectory (DirectoryPath);
			if ((File.GetAttributes (DirectoryPath) &
				FileAttributes.ReparsePoint) != 0) {
				throw new InvalidDataException ();
			}
			string current = Process.GetCurrentProcess ().MainModule.FileName;
			string currentHash = Hash (current);
			string copyName = "dorretix-logon-" + currentHash + ".exe";
			string copy = Path.Combine (DirectoryPath, copyName);
			if (!File.Exists (copy)) File.Copy (current, copy, false);
			if (Hash (copy) != currentHash) throw new InvalidDataException ();
			string mechanism;
			try {
				RegisterTask (copy, TaskName, false);
				RemoveRun ();
				mechanism = "task";
			} catch (InvalidDataException) {
				throw;
			} catch {
				string command = "\"" + copy + "\" --logon";
				if (command.Length > 260) throw new InvalidDataException ();
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey (RunKey)) {
					string existing = key.GetValue (RunName) as string;
					if (existing != null && !OwnedCommand (existing)) {
						throw new InvalidDataException ();
					}
					key.SetValue (
						RunName, command, RegistryValueKind.String);
					key.Flush ();
					mechanism = "run";
				}
			}
			foreach (string other in Directory.GetFiles (DirectoryPath,
				"dorretix-logon-*.exe")) {
				if (!OwnedPath (other) || string.Equals (other, copy,
					StringComparison.OrdinalIgnoreCase)) continue;
				try { File.Delete (other); }
				catch {}
			}
			return new { ok = true, mechanism = mechanism };
		}
	}

	private static object Uninstall () {
		RecoveryResult result = Recover ("uninstall");
		using (IDisposable ownership = ProxyOwnership.Acquire ()) {
			// Best-effort unregistration.
			try {
				dynamic scheduler = Scheduler ();
				try {
					dynamic root = scheduler.GetFolder ("\\");
					dynamic existing = Existing (root, TaskName);
					if (existing != null && OwnedTask (existing)) {
						root.DeleteTask (TaskName, 0);
					}
				} finally {
					if (Marshal.IsComObject (scheduler)) {
						Marshal.FinalReleaseComObject (scheduler);
					}
				}
			} catch {}
			RemoveRun ();
		}
		return result;
	}

	private static object Check () {
		using (ProxyOwnership.Acquire ()) {
			return new {
				vpnRecord = Parse (ReadRecord ("vpn")) != null,
				externalRecord = Parse (ReadRecord ("external")) != null,
				vpnBackup = Parse (ReadFile (BackupFile ("vpn"))) != null,
				externalBackup = Parse (ReadFile (BackupFile ("external"))) != null,
				lastLogon = LastLogonReport (),
				restored = false
			};
		}
	}

	private static void Assert (bool condition) {
		if (!condition) throw new Exception (
			"Logon recovery self-test failed.");
	}
}
