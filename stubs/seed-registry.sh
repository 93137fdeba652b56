#!/usr/bin/env bash
# Stand-in for what the product's installer and the adapter's driver write into the registry on
# Windows. Writes, into Mono's registry (MONO_REGISTRY_PATH if set), one adapter for the vendor
# named as the argument: its WlanDevInfo entry (HWID, FreqBandType, VenderName) and its subkey of
# the network class key (ComponentId and that vendor's driver entry). A second run replaces it.
# Prints the adapter's hardware ID, for SETUPAPI_STANDIN_DEVICES.
# Usage: stubs/seed-registry.sh Intel|Broadcom|Atheros
set -euo pipefail
case "${1:-}" in
  Intel|Broadcom|Atheros) ;;
  *) echo "usage: $0 Intel|Broadcom|Atheros" >&2; exit 2 ;;
esac
SEED_VENDOR="$1" exec csharp -e "$(cat <<'CS'
string vendor = Environment.GetEnvironmentVariable("SEED_VENDOR");
string hwid = vendor == "Intel" ? @"PCI\VEN_8086&DEV_4232" : vendor == "Broadcom" ? @"PCI\VEN_14E4&DEV_4353" : @"PCI\VEN_168C&DEV_002B";
string devInfo = @"SOFTWARE\CALTETIX\NECWSET\WlanDevInfo";
string cls = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";
Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(devInfo, false);
Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(cls + @"\0001", false);
var dev = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(devInfo + @"\0");
dev.SetValue("HWID", hwid);
dev.SetValue("FreqBandType", 3);
dev.SetValue("VenderName", vendor);
dev.Close();
var drv = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cls + @"\0001");
drv.SetValue("ComponentId", hwid.ToLower());
if (vendor == "Intel") { drv.SetValue("Wirelessmode", "34"); drv.SetValue("ModulationType", "2"); drv.SetValue("BandType", 2); }
if (vendor == "Broadcom") { drv.SetValue("band", "0"); }
if (vendor == "Atheros") { drv.SetValue("wModeSelect", "129055"); }
drv.Close();
Console.WriteLine(hwid);
CS
)"
