using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test works in a folder of its own: under Mono the special folders are empty, so the
// installer stand-ins put .NET and WinFsp into the working folder, beside msiexec.exe.
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps folders apart; the previous working folder is captured
    /// before the constructor changes it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "wpap-setup-" + Guid.NewGuid().ToString("N")), previous = Environment.CurrentDirectory;
    readonly string home, root, programs;

    public SetupTests()
    {
        home = Path.Combine(folder, "WP Asset Protection");
        root = Path.Combine(home, "app");
        // Programs and home exist before any test; root is not created here.
        programs = Directory.CreateDirectory(Path.Combine(folder, "Programs")).FullName;
        Directory.CreateDirectory(home);
        File.Copy(typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Msiexec").Value, Path.Combine(folder, "msiexec.exe"));
        Environment.CurrentDirectory = folder;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = previous;
        Directory.Delete(folder, true);
    }

    /// <summary>The Start-menu shortcut needs COM, which Mono cannot activate; every step before it runs.</summary>
    string[] Install()
    {
        try { Setup.InstallPlayer(root, programs, message => { }); }
        catch (NotImplementedException) { }
        // Returning the folders under root lets two installs be compared for reuse.
        return Directory.GetDirectories(root);
    }

    /// <summary>
    /// Depth-first over child controls in Controls order; returns the first match, or null when
    /// none matches.
    /// </summary>
    static T Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            if (control is T found && match(found)) return found;
            var inner = Find(control, match);
            if (inner != null) return inner;
        }
        return null;
    }

    [Fact]
    public void CheckReportsTheMissingDependencies()
    {
        // Runs the built setup assembly under mono; both dependencies are expected to report
        // False, and the check still exits 0.
        var start = new ProcessStartInfo("mono", "\"" + typeof(Setup).Assembly.Location + "\" --check") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var check = Process.Start(start))
        {
            Assert.Equal("WPAP Setup 1.1.0 | .NET 10 x64: False | WinFsp: False", check.StandardOutput.ReadToEnd().Trim());
            check.WaitForExit();
            Assert.Equal(0, check.ExitCode);
        }
    }

    [Fact]
    public void WizardKeepsItsPageRules()
    {
        using (var wizard = new SetupWizard(root, programs))
        {
            wizard.Show();
            // The only RichTextBox's AccessibleName carries the current page's title, which is how
            // each step below tells where the wizard is.
            var details = Find<RichTextBox>(wizard, box => true);
            var agree = Find<CheckBox>(wizard, box => box.Text.StartsWith("Souhlasím"));
            Func<string, Button> button = text => Find<Button>(wizard, b => b.Visible && b.Text == text);
            Assert.Equal("Vítej v průvodci instalací", details.AccessibleName);
            // 1602 before any install attempt; after the failed install it becomes 1.
            Assert.Equal(1602, wizard.ExitCode);
            button("Další").PerformClick();
            Assert.Equal("Podmínky používání", details.AccessibleName);
            Assert.Contains("BraveVio", details.Text);
            // Next stays disabled on the terms page until the agree box is checked.
            Assert.False(button("Další").Enabled);
            button("Zpět").PerformClick();
            Assert.Equal("Vítej v průvodci instalací", details.AccessibleName);
            button("Další").PerformClick();
            agree.Checked = true;
            button("Další").PerformClick();
            Assert.Equal("Přehled před instalací", details.AccessibleName);
            Assert.Contains("chybí, doplní se", details.Text);
            Assert.Contains("Samostatný instalátor", details.Text);
            button("Zpět").PerformClick();
            Assert.Equal("Podmínky používání", details.AccessibleName);
            button("Další").PerformClick();
            button("Nainstalovat").PerformClick();
            // Pumps window messages while the in-progress page is shown, for at most two minutes,
            // so the install can report back on this thread.
            for (var watch = Stopwatch.StartNew(); details.AccessibleName == "Probíhá instalace" && watch.Elapsed < TimeSpan.FromMinutes(2); ) Application.DoEvents();
            Assert.Equal("Instalaci se nepodařilo dokončit", details.AccessibleName);
            Assert.Equal(1, wizard.ExitCode);
            // Retrying returns to the summary, which the test expects to list nothing as missing
            // any more.
            button("Zkusit znovu").PerformClick();
            Assert.Equal("Přehled před instalací", details.AccessibleName);
            Assert.DoesNotContain("chybí", details.Text);
        }
    }

    [Fact]
    public void NetworkAddressIsChecked()
    {
        string network = Path.Combine(home, "network.txt");
        // With no network.txt the address is null.
        Assert.Null(DesktopLaunch.Network(home));
        foreach (var good in new[] { "https://network.example/", "http://127.0.0.1:8790/" })
        {
            // A leading space and trailing newline are written, yet the exact address must come
            // back, so surrounding whitespace is trimmed.
            File.WriteAllText(network, " " + good + "\n");
            Assert.Equal(good, DesktopLaunch.Network(home));
        }
        // Each must throw: plain http to a non-loopback host, a path, user info, a query, and an
        // address followed by 1024 spaces.
        foreach (var bad in new[] { "http://network.example/", "https://network.example/portal", "https://user@network.example/", "https://network.example/?a=1", "https://network.example/" + new string(' ', 1024) })
        {
            File.WriteAllText(network, bad);
            Assert.Throws<InvalidDataException>(() => DesktopLaunch.Network(home));
        }
    }

    [Fact]
    public void PlayerFilesLandInOneVersionedFolderThatIsReused()
    {
        var first = Install();
        var installed = Assert.Single(first);
        // The folder name is the version 1.1.0 followed by 16 and 12 lowercase hex digits.
        Assert.Matches(new Regex(@"[\\/]1\.1\.0-[0-9a-f]{16}-[0-9a-f]{12}$"), installed);
        foreach (var file in new[] { "ELRATEC.dll", "ELRATEC.exe", "WPAP.Provider.dll", "WPAP.Provider.exe", "winfsp-msil.dll" })
            Assert.True(File.Exists(Path.Combine(installed, file)), file);
        // A second install yields the same single folder; after one byte is appended to a copied
        // file, a further install throws instead of reusing it.
        Assert.Equal(first, Install());
        File.AppendAllText(Path.Combine(installed, "ELRATEC.dll"), "x");
        Assert.Equal("Existující instalace je poškozená.", Assert.Throws<InvalidDataException>(() => Setup.InstallPlayer(root, programs, message => { })).Message);
    }
}
