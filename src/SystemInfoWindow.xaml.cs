/*
 * Builds a plain-text hardware and software report for a window. On construction and on Refresh,
 * it disables the buttons, gathers the report on a thread-pool thread, shows it in the text box,
 * and re-enables the buttons even on failure. The collector writes one headed section each from
 * WMI queries, .NET environment and drive APIs, hardware-intrinsic flags and the screen list. Each
 * query group sits in its own try/catch, so a failing query leaves an "unavailable" line or
 * nothing instead of ending the report. Helpers format byte counts and pull vendor and device IDs
 * from PnP device strings. Copy puts the text on the clipboard; Send shows an information message.
 */
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Intrinsics.X86;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Clipboard = System.Windows.Clipboard;

namespace Garretia.Client
{
    public partial class SystemInfoWindow
    {
        public SystemInfoWindow()
        {
            InitializeComponent();
            // The task is discarded, but LoadSystemInfoAsync catches its own exceptions and writes
            // the message into the text box.
            _ = LoadSystemInfoAsync();
        }

        private async Task LoadSystemInfoAsync()
        {
            try
            {
                InfoTextBox.Text = "Retrieving system information...";
                // Disabling Refresh keeps a second collection from starting while one runs; the
                // finally block turns every button back on.
                RefreshButton.IsEnabled = false;
                CopyButton.IsEnabled = false;
                SendButton.IsEnabled = false;

                // Run WMI-heavy work off the UI thread
                var info = await Task.Run(CollectSystemInfo);

                // The await resumes on the UI thread's context, which is what allows the text box
                // to be set here.
                InfoTextBox.Text = info;
            }
            catch (Exception ex)
            {
                InfoTextBox.Text = "Failed to gather system info: " + ex.Message;
            }
            finally
            {
                RefreshButton.IsEnabled = true;
                CopyButton.IsEnabled = true;
                SendButton.IsEnabled = true;
            }
        }

        private static string CollectSystemInfo()
        {
            var sb = new StringBuilder();

            // Header
            sb.AppendLine("=== Garretia Client ===");
            sb.AppendLine($"Version: {Assembly.GetExecutingAssembly().GetName().Version}");
            sb.AppendLine();

            // OS
            sb.AppendLine("=== Operating System ===");
            sb.AppendLine($"OS: {Environment.OSVersion.VersionString}");
            sb.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
            try
            {
                // Only the first operating-system instance is read. Its WMI datetime string is
                // converted to a DateTime and printed as a short date.
                using var osSearcher = new ManagementObjectSearcher("select InstallDate from Win32_OperatingSystem");
                var os = osSearcher.Get().Cast<ManagementObject>().FirstOrDefault();
                if (os != null && os["InstallDate"] != null)
                {
                    var installDate = ManagementDateTimeConverter.ToDateTime(os["InstallDate"].ToString());
                    sb.AppendLine($"OS Install Date: {installDate:d}");
                }
            }
            catch { }

            try
            {
                var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Reduces the Windows folder to its drive root without the trailing backslash, so
                // C:\Windows gives "C:". Drive names are trimmed the same way before comparing, so
                // "C:\" matches. If no ready drive matches, no line is printed.
                var root = Path.GetPathRoot(windowsDir)?.TrimEnd('\\');
                var sysDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.TrimEnd('\\').Equals(root, StringComparison.OrdinalIgnoreCase));
                if (sysDrive != null)
                {
                    sb.AppendLine($"System Drive Format: {sysDrive.DriveFormat}");
                }
            }
            catch { }
            sb.AppendLine();

            // Computer (Manufacturer, Model, BIOS)
            sb.AppendLine("=== Computer ===");
            try
            {
                using var csSearcher = new ManagementObjectSearcher("select Manufacturer, Model from Win32_ComputerSystem");
                // Each returned instance adds its own lines. An exception anywhere in this block,
                // including the BIOS query, appends one unavailable line after whatever was
                // already written.
                foreach (ManagementObject cs in csSearcher.Get())
                {
                    sb.AppendLine($"Manufacturer: {cs["Manufacturer"]}");
                    sb.AppendLine($"Model: {cs["Model"]}");
                }
                using var biosSearcher = new ManagementObjectSearcher("select SMBIOSBIOSVersion, ReleaseDate from Win32_BIOS");
                foreach (ManagementObject bios in biosSearcher.Get())
                {
                    sb.AppendLine($"BIOS: {bios["SMBIOSBIOSVersion"]}");
                    if (bios["ReleaseDate"] != null)
                    {
                        var d = ManagementDateTimeConverter.ToDateTime(bios["ReleaseDate"].ToString());
                        sb.AppendLine($"BIOS Date: {d:d}");
                    }
                }
            }
            catch
            {
                sb.AppendLine("Computer info: unavailable");
            }
            sb.AppendLine();

            // Processor details
            sb.AppendLine("=== Processor ===");
            try
            {
                using var cpuSearcher = new ManagementObjectSearcher("select Name, Manufacturer, MaxClockSpeed, NumberOfCores, NumberOfLogicalProcessors, Family, Stepping from Win32_Processor");
                foreach (ManagementObject cpu in cpuSearcher.Get())
                {
                    sb.AppendLine($"CPU Vendor: {cpu["Manufacturer"]}");
                    sb.AppendLine($"CPU Brand: {cpu["Name"]}");
                    // Convert.ToInt32 accepts whichever integer type WMI returns, so a family
                    // value of 25 prints as 0x19.
                    if (cpu["Family"] != null)
                    {
                        // Format as hex like HWiNFO (0x6)
                        sb.AppendLine($"CPU Family: 0x{Convert.ToInt32(cpu["Family"]):x}");
                    }
                    if (cpu["Stepping"] != null)
                    {
                        // Show the raw WMI string prefixed with 0x
                        sb.AppendLine($"CPU Stepping: 0x{cpu["Stepping"]}");
                    }
                    if (cpu["MaxClockSpeed"] != null)
                    {
                        sb.AppendLine($"Speed: {cpu["MaxClockSpeed"]} MHz");
                    }
                    // Both counts come straight from WMI, and the core count is the one labelled
                    // physical processors.
                    sb.AppendLine($"{cpu["NumberOfLogicalProcessors"]} logical processors");
                    sb.AppendLine($"{cpu["NumberOfCores"]} physical processors");
                }
            }
            catch
            {
                sb.AppendLine("CPU info: unavailable");
            }

            // CPU Extensions: use System.Runtime.Intrinsics.X86 instead of Win32_Processor.ExtensionData
            sb.AppendLine("CPU Features:");
            // Each flag reports what the running process can use on this machine. The block writes
            // no unavailable line, so a failure just ends the list early.
            try
            {
                sb.AppendLine($"SSE: {Sse.IsSupported}");
                sb.AppendLine($"SSE2: {Sse2.IsSupported}");
                sb.AppendLine($"SSE3: {Sse3.IsSupported}");
                sb.AppendLine($"SSSE3: {Ssse3.IsSupported}");
                sb.AppendLine($"SSE41: {Sse41.IsSupported}");
                sb.AppendLine($"SSE42: {Sse42.IsSupported}");
                sb.AppendLine($"AES: {System.Runtime.Intrinsics.X86.Aes.IsSupported}");
                sb.AppendLine($"AVX: {Avx.IsSupported}");
                sb.AppendLine($"AVX2: {Avx2.IsSupported}");
                
                // AVX512F may not be available in this .NET version, check using reflection
                bool avx512Supported = (Type.GetType("System.Runtime.Intrinsics.X86.Avx512F, System.Runtime.Intrinsics")
                    ?.GetProperty("IsSupported")
                    ?.GetValue(null) as bool?).GetValueOrDefault();
                // If the type can't be resolved, the property is missing, or the value isn't a
                // bool, the chain yields null and GetValueOrDefault turns it into false.
                sb.AppendLine($"AVX512F: {avx512Supported}");
                
                sb.AppendLine($"BMI1: {Bmi1.IsSupported}");
                sb.AppendLine($"BMI2: {Bmi2.IsSupported}");
                sb.AppendLine($"FMA: {Fma.IsSupported}");
                sb.AppendLine($"PCLMULQDQ: {Pclmulqdq.IsSupported}");
                sb.AppendLine($"POPCNT: {Popcnt.IsSupported}");
                sb.AppendLine($"LZCNT: {Lzcnt.IsSupported}");
            }
            catch { }
            sb.AppendLine();

            // RAM totals
            sb.AppendLine("=== Memory ===");
            try
            {
                using var memSearcher = new ManagementObjectSearcher("select TotalVisibleMemorySize, FreePhysicalMemory from Win32_OperatingSystem");
                foreach (ManagementObject os in memSearcher.Get())
                {
                    ulong total = Convert.ToUInt64(os["TotalVisibleMemorySize"]); // KB
                    ulong free = Convert.ToUInt64(os["FreePhysicalMemory"]);       // KB
                    // Multiplying by 1024 turns the kilobyte counts into bytes for FormatBytes.
                    // For example, 16,777,216 KB becomes 17,179,869,184 bytes and prints as 16 GB.
                    sb.AppendLine($"Installed RAM: {FormatBytes(total * 1024UL)}");
                    sb.AppendLine($"Available RAM: {FormatBytes(free * 1024UL)}");
                }
            }
            catch
            {
                sb.AppendLine("RAM info: unavailable");
            }
            sb.AppendLine();

            // Video details (driver date, VRAM, vendor/device ids)
            sb.AppendLine("=== Graphics ===");
            try
            {
                using var gpuSearcher = new ManagementObjectSearcher(
                    "select Name, DriverVersion, DriverDate, AdapterRAM, PNPDeviceID, CurrentRefreshRate from Win32_VideoController");
                foreach (ManagementObject gpu in gpuSearcher.Get())
                {
                    sb.AppendLine($"GPU: {gpu["Name"]}");
                    sb.AppendLine($"Driver: {gpu["DriverVersion"]}");
                    // The driver date has its own try, so a malformed date drops only that line
                    // and the adapter's VRAM, IDs and refresh rate still print.
                    if (gpu["DriverDate"] != null)
                    {
                        try
                        {
                            var dd = ManagementDateTimeConverter.ToDateTime(gpu["DriverDate"].ToString());
                            sb.AppendLine($"Driver Date: {dd:d}");
                        }
                        catch { }
                    }
                    if (gpu["AdapterRAM"] != null)
                    {
                        ulong vram = Convert.ToUInt64(gpu["AdapterRAM"]);
                        sb.AppendLine($"VRAM: {FormatBytes(vram)}");
                    }
                    if (gpu["PNPDeviceID"] != null)
                    {
                        // Only parts that were found are printed. An ID containing
                        // VEN_1234&DEV_ABCD prints VendorID 0x1234 and DeviceID 0xABCD.
                        var (vendorIdHex, deviceIdHex) = ParseVendorDevice(gpu["PNPDeviceID"].ToString());
                        if (!string.IsNullOrEmpty(vendorIdHex))
                            sb.AppendLine($"VendorID: 0x{vendorIdHex}");
                        if (!string.IsNullOrEmpty(deviceIdHex))
                            sb.AppendLine($"DeviceID: 0x{deviceIdHex}");
                    }
                    if (gpu["CurrentRefreshRate"] != null)
                    {
                        sb.AppendLine($"Current Refresh Rate: {gpu["CurrentRefreshRate"]} Hz");
                    }
                }
            }
            catch
            {
                sb.AppendLine("GPU info: unavailable");
            }
            sb.AppendLine();

            // Storage
            sb.AppendLine("=== Storage ===");
            try
            {
                // Only ready drives are listed, because reading the format or size of a drive that
                // isn't ready throws.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                {
                    sb.AppendLine($"Drive {drive.Name} - {drive.DriveFormat}");
                    sb.AppendLine($"  Total: {FormatBytes((ulong)drive.TotalSize)}, Free: {FormatBytes((ulong)drive.AvailableFreeSpace)}");
                }

                // Physical disks are counted separately from the volumes above. A disk whose Size
                // is null is counted in neither total.
                int ssdCount = 0, hddCount = 0;
                var ssdSizeLabels = new System.Collections.Generic.List<string>();
                using var diskSearcher = new ManagementObjectSearcher("select Model, Size, MediaType from Win32_DiskDrive");
                foreach (ManagementObject d in diskSearcher.Get())
                {
                    // Determine SSD by MediaType. Win32_DiskDrive has no RotationRate, so that read
                    // throws into the catch below and leaves the disk counted by MediaType alone.
                    bool isSSD = false;
                    try
                    {
                        var media = d["MediaType"]?.ToString();
                        // Any MediaType containing "ssd" in any letter case counts as an SSD.
                        // Other text, such as "Fixed hard disk media", falls through to the
                        // RotationRate read.
                        if (!string.IsNullOrEmpty(media) && media.IndexOf("ssd", StringComparison.OrdinalIgnoreCase) >= 0)
                            isSSD = true;
                        else if (d["RotationRate"] != null)
                            isSSD = Convert.ToInt32(d["RotationRate"]) == 0;
                    }
                    catch { }

                    if (d["Size"] != null)
                    {
                        ulong size = Convert.ToUInt64(d["Size"]);
                        if (isSSD)
                        {
                            ssdCount++;
                            // Only SSD sizes are kept for the summary line; other disks add only
                            // to the HDD count.
                            ssdSizeLabels.Add(FormatSizeGB(size));
                        }
                        else
                        {
                            hddCount++;
                        }
                    }
                }
                sb.AppendLine($"Number of SSDs: {ssdCount}");
                if (ssdSizeLabels.Count > 0)
                {
                    sb.AppendLine($"SSD sizes: {string.Join(",", ssdSizeLabels)}");
                }
                sb.AppendLine($"Number of HDDs: {hddCount}");
            }
            catch
            {
                sb.AppendLine("Storage info: unavailable");
            }
            sb.AppendLine();

            // Audio
            sb.AppendLine("=== Audio Devices ===");
            try
            {
                // Prints each device's name on its own line; an empty result leaves just the
                // section header.
                using var audioSearcher = new ManagementObjectSearcher("select Name from Win32_SoundDevice");
                foreach (ManagementObject a in audioSearcher.Get())
                {
                    sb.AppendLine($"{a["Name"]}");
                }
            }
            catch
            {
                sb.AppendLine("Audio info: unavailable");
            }
            sb.AppendLine();

            // Network (Enabled adapters only)
            sb.AppendLine("=== Network (Enabled Adapters) ===");
            try
            {
                // The WQL filter drops every adapter whose NetEnabled isn't true.
                using var nicSearcher = new ManagementObjectSearcher("select Name from Win32_NetworkAdapter where NetEnabled = true");
                foreach (ManagementObject nic in nicSearcher.Get())
                {
                    sb.AppendLine($"{nic["Name"]}");
                }
            }
            catch
            {
                sb.AppendLine("Network info: unavailable");
            }
            sb.AppendLine();

            // Display
            sb.AppendLine("=== Display ===");
            try
            {
                // Bounds give each screen's pixel size; every screen other than the primary one is
                // labelled Secondary.
                foreach (var screen in Screen.AllScreens)
                {
                    sb.AppendLine($"Monitor: {screen.DeviceName} - {screen.Bounds.Width}x{screen.Bounds.Height} @ {(screen.Primary ? "Primary" : "Secondary")}");
                }
            }
            catch
            {
                sb.AppendLine("Display info: unavailable");
            }
            sb.AppendLine();

            // Runtime / .NET / WebView2
            sb.AppendLine("=== Runtime ===");
            sb.AppendLine($".NET: {RuntimeInformation.FrameworkDescription}");
            try
            {
                // WPF objects belong to the UI thread, so the main window's WebView2 is read
                // through the application's Dispatcher. If that access throws, this section
                // shows "unavailable".
                var webViewRuntime = System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    (System.Windows.Application.Current.MainWindow as MainWindow)?.webView?.CoreWebView2?.Environment?.BrowserVersionString) ?? "Not Available";
                // If the main window isn't a MainWindow or its WebView2 hasn't initialized, the
                // null-conditional chain gives null and "Not Available" is printed.
                sb.AppendLine($"WebView2: {webViewRuntime}");
            }
            catch
            {
                sb.AppendLine("WebView2: unavailable");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string for any part not found, which is why callers test with
        /// IsNullOrEmpty. Each part is the four hex digits after the first VEN_ or DEV_, kept in
        /// their original letter case.
        /// </summary>
        private static (string vendorIdHex, string deviceIdHex) ParseVendorDevice(string? pnpDeviceId)
        {
            try
            {
                var id = pnpDeviceId ?? string.Empty;
                var vendorMatch = Regex.Match(id, @"VEN_([0-9A-Fa-f]{4})");
                var deviceMatch = Regex.Match(id, @"DEV_([0-9A-Fa-f]{4})");
                return (
                    vendorMatch.Success ? vendorMatch.Groups[1].Value : string.Empty,
                    deviceMatch.Success ? deviceMatch.Groups[1].Value : string.Empty
                );
            }
            catch
            {
                return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Uses binary gigabytes with at most one decimal and no space before G. For example,
        /// 500,107,862,016 bytes is about 465.76 and prints as 465.8G, while exactly 256 GiB prints
        /// as 256G.
        /// </summary>
        private static string FormatSizeGB(ulong bytes)
        {
            // Show as integer GB with one decimal if needed
            double gb = bytes / 1024.0 / 1024.0 / 1024.0;
            return $"{gb:0.#}G";
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the last suffix is reached, then
        /// prints up to two decimals. For example, 1536 gives "1.5 KB", 0 gives "0 B", and 1024 TB
        /// or more stays in TB.
        /// </summary>
        private static string FormatBytes(ulong bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double number = bytes;
            int i = 0;
            while (number >= 1024 && i < suffix.Length - 1)
            {
                number /= 1024;
                i++;
            }
            return $"{number:0.##} {suffix[i]}";
        }

        /// <summary>
        /// An event handler must be async void. Errors in the load are caught inside
        /// LoadSystemInfoAsync and shown in the text box.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadSystemInfoAsync();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any clipboard failure is ignored, and the user sees no message.
                Clipboard.SetText(InfoTextBox.Text);
            }
            catch { }
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            // This handler only shows the notice; it collects and transmits nothing.
            System.Windows.MessageBox.Show("Your system information will be sent to Garretia to help improve compatibility and features. (Not sending yet in this build)", "Send System Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
