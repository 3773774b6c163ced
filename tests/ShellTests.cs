/*
 * Tests shell registration in the current user's registry: /register must add the WelleZo menu
 * commands for all files and for folders plus the archive association, /unregister must remove
 * them, and /register menu must add only the menu. The helpers read command strings directly from
 * HKCU\Software\Classes, and the finally block unregisters so the entries do not remain.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WelleZo.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// Returns the named string value, or the default value when name is empty; it returns null
        /// if the key is missing or the value is not a string.
        /// </summary>
        static string Value(string key, string name = "")
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + key))
                return k?.GetValue(name) as string;
        }

        /// <summary>
        /// Collects the command line of each subcommand under the WelleZo menu of a class key; a
        /// missing menu gives an empty array, which the unregister checks rely on.
        /// </summary>
        static string[] MenuCommands(string key)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + key + @"\shell\WelleZo\shell"))
                return k == null ? new string[0] : k.GetSubKeyNames().Select(n => Value(key + @"\shell\WelleZo\shell\" + n + @"\command")).ToArray();
        }

        [Fact]
        public void RegisterWritesMenuAndAssociationAndUnregisterRemovesThem()
        {
            // Registered commands quote the executable path, so the expected prefix is quoted the
            // same way.
            string exe = "\"" + Application.ExecutablePath + "\"";
            string d = H.NewDir();
            try
            {
                Assert.Equal(0, H.Verb(d, "/register"));
                var files = MenuCommands("*");
                foreach (var verb in new[] { "x-smart", "x-here", "x-folder", "x-dialog", "test", "repair", "convert", "c-dialog", "c-zip", "c-7z", "hash" })
                    Assert.Contains(exe + " /" + verb + " \"%1\"", files);
                // Folders must get exactly these four commands; both sides are sorted so the order
                // of the registry subkeys does not matter.
                Assert.Equal(new[] { "c-dialog", "c-zip", "c-7z", "hash" }.Select(v => exe + " /" + v + " \"%1\"").OrderBy(c => c), MenuCommands("Directory").OrderBy(c => c));
                Assert.Equal("WelleZo.Archive", Value(".egg"));
                Assert.Equal(exe + " \"%1\"", Value(@"WelleZo.Archive\shell\open\command"));

                Assert.Equal(0, H.Verb(d, "/unregister"));
                Assert.Empty(MenuCommands("*"));
                Assert.Empty(MenuCommands("Directory"));
                Assert.Null(Value(".zip"));
                Assert.Null(Value(@"WelleZo.Archive\shell\open\command"));

                Assert.Equal(0, H.Verb(d, "/register", "menu"));
                // Eleven matches the file verbs checked above, and the .zip association that stays
                // null shows that the menu argument skips file associations.
                Assert.Equal(11, MenuCommands("*").Length);
                Assert.Null(Value(".zip"));
            }
            finally { ShellIntegration.Unregister(); }
        }
    }
}
