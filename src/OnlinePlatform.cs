/*
 * Reports whether the system is Windows NT with native architecture code 9 and an OS version of
 * major 10 or more and build 19041 or more.
 */
using System;
using System.Runtime.InteropServices;

namespace Oto.OnlineSetup {
internal static class OnlinePlatform {
 [StructLayout(LayoutKind.Sequential)]
 private struct SystemInfo{internal ushort Architecture;internal ushort Reserved;internal uint PageSize;internal IntPtr Minimum;internal IntPtr Maximum;internal UIntPtr Mask;internal uint Processors;internal uint Type;internal uint Allocation;internal ushort Level;internal ushort Revision;}
 [DllImport("kernel32.dll")] private static extern void GetNativeSystemInfo(out SystemInfo info);
 /// <summary>
 /// Build is tested on its own, so any version with a lower build number is refused regardless of
 /// major.
 /// </summary>
 internal static bool Accept(ushort architecture,Version version){return architecture==9 && version.Major>=10 && version.Build>=19041;}
 internal static bool Supported(){if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return false;SystemInfo info;GetNativeSystemInfo(out info);return Accept(info.Architecture,Environment.OSVersion.Version);}
}}
