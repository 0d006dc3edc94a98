/*
 * Refuses files whose content is not on this disk: offline or recall-on-access attributes, and on
 * Windows a cloud files reparse tag (OneDrive placeholders). Opening such a file would make the
 * sync client download it while the game may be running. A folder's name plays no part.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

internal static class LocalFiles {
 /// <summary>
 /// FILE_ATTRIBUTE_RECALL_ON_OPEN and FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS.
 /// </summary>
 const int Recall = 0x40000 | 0x400000;
 /// <summary>
 /// IO_REPARSE_TAG_CLOUD to IO_REPARSE_TAG_CLOUD_F differ only in bits 12 to 15.
 /// </summary>
 internal static bool CloudTag(uint tag) { return (tag & 0xFFFF0FFF) == 0x9000001A; }
 internal static void DemandLocal(string path) {
  FileAttributes attributes = File.GetAttributes(path);
  if ((attributes & FileAttributes.Offline) != 0 || ((int)attributes & Recall) != 0 ||
      ((attributes & FileAttributes.ReparsePoint) != 0 && Environment.OSVersion.Platform == PlatformID.Win32NT && CloudTag(ReparseTag(path))))
   throw new IOException("Datei liegt nur in der Cloud: " + Path.GetFileName(path) + ". Bitte \"Immer auf diesem Gerät behalten\" wählen.");
 }
 internal static bool NeedsAccess(Exception error) {
  for (; error != null; error = error.InnerException) if (error is UnauthorizedAccessException || error is SecurityException) return true;
  return false;
 }

 [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
 struct FindData {
  public uint Attributes; public long Created, Accessed, Written; public uint SizeHigh, SizeLow, Reserved0, Reserved1;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string ShortName;
 }
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr FindFirstFileW(string name, out FindData data);
 [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr handle);
 /// <summary>
 /// For a reparse point, FindFirstFile reports the tag in dwReserved0.
 /// </summary>
 static uint ReparseTag(string path) {
  FindData data; IntPtr handle = FindFirstFileW(path.TrimEnd('\\'), out data);
  if (handle == new IntPtr(-1)) throw new IOException("Dateistatus unbekannt: " + Path.GetFileName(path));
  FindClose(handle); return data.Reserved0;
 }
}
