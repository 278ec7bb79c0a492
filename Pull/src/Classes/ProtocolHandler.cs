/*
 * Adds and removes URL protocol handlers under HKEY_CLASSES_ROOT, guarded by an ownership check.
 * Register and Unregister both first call OurProtocolHandler, so keys whose default value is not
 * Resources.PullPodcastURIHandler are left untouched. Register writes that marker as the default
 * value, the empty "URL Protocol" value, an icon and the shell\open\command line that hands the
 * URI to the executable as %1.
 */
using System.Globalization;
using Microsoft.Win32;

namespace Pull.Classes {
    using Properties;

    class ProtocolHandler {
        private ProtocolHandler() {
        }

        public static void Unregister(string protocol) {
            if(OurProtocolHandler(protocol)) {
                // Passing false means no exception is thrown if the key is already gone when
                // deletion runs.
                Registry.ClassesRoot.DeleteSubKeyTree(protocol, false);
            }
        }

        private static bool OurProtocolHandler(string protocol) {
            using(RegistryKey key = Registry.ClassesRoot.OpenSubKey(protocol)) {
                // A missing key counts as ours, which lets Register create it; an existing key
                // with any other default value, or none at all, yields false.
                return key == null ||
                    Resources.PullPodcastURIHandler.Equals(key.GetValue(string.Empty));
            }
        }

        public static void Register(string executablePath, string protocol) {
            if(!OurProtocolHandler(protocol)) {
                return;
            }
            using(RegistryKey protocolKey = Registry.ClassesRoot.CreateSubKey(protocol, RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryOptions.None)) {
                protocolKey.SetValue(string.Empty, Resources.PullPodcastURIHandler);
                protocolKey.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
                using(RegistryKey iconKey = protocolKey.CreateSubKey("DefaultIcon", RegistryKeyPermissionCheck.ReadWriteSubTree,
                        RegistryOptions.None)) {
                    // Points at icon index 1 inside the executable, e.g. "C:\p.exe,1".
                    iconKey.SetValue(string.Empty, string.Format(CultureInfo.CurrentCulture, "{0},1", executablePath));
                }
                using(RegistryKey shellKey = protocolKey.CreateSubKey("shell", RegistryKeyPermissionCheck.ReadWriteSubTree,
                        RegistryOptions.None)) {
                    using(RegistryKey openKey = shellKey.CreateSubKey("open", RegistryKeyPermissionCheck.ReadWriteSubTree,
                        RegistryOptions.None)) {
                        using(RegistryKey commandKey = openKey.CreateSubKey("command", RegistryKeyPermissionCheck.ReadWriteSubTree,
                                RegistryOptions.None)) {
                            // Quoting both the path and %1 keeps spaces intact, e.g. "C:\p.exe"
                            // "%1".
                            commandKey.SetValue(string.Empty, string.Format(CultureInfo.CurrentCulture, "\"{0}\" \"%1\"", executablePath));
                        }
                    }
                }
            }
        }
    }
}
