/*
 * Tests drive the Setup installer end to end by calling its entry point through reflection while a
 * timer answers each message box. Each test points the per-user application data folder at a fresh
 * temporary directory and clears the CSXS.9 to CSXS.13 registry keys before and after. Run feeds
 * Setup.Main its arguments and an ordered list of button captions and returns the exit code.
 * AssertPayload compares an install or extract directory, file by file, against the stub extension
 * tree beside the test sources.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Runs Setup.Main as the program does, clicking each message box's buttons like a user. One class,
// so the tests run one at a time: they share the environment, the registry and the message loop.
public class SetupTests : IDisposable
{
    private static readonly string[] NoArgs = new string[0];
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random directory, which
    /// Dispose deletes.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string target;

    public SetupTests()
    {
        // Mono reads %APPDATA% from XDG_CONFIG_HOME on each call.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp);
        // The install location the tests expect Setup to use, under the redirected application
        // data folder.
        target = Path.Combine(temp, "Adobe", "CEP", "extensions", "com.silencecut.premiere");
        SetKeys(null);
    }

    public void Dispose()
    {
        SetKeys(null);
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
    }

    [Fact]
    public void ExtractWritesThePayloadOrFails()
    {
        Assert.Equal(0, Run(new[] { "/extract", temp }));
        AssertPayload(temp);

        string file = Path.Combine(temp, "index.html");
        // index.html is a file, so a directory beneath it cannot be created; Setup shows one OK
        // box and returns 1.
        Assert.Equal(1, Run(new[] { "/extract", Path.Combine(file, "sub") }, "OK"));
    }

    [Fact]
    public void FirstInstallAsksThenInstallsAndEnablesDeveloperMode()
    {
        Assert.Equal(0, Run(NoArgs, "No"));
        // Declining the first prompt must not even create the application data folder.
        Assert.False(Directory.Exists(temp));

        Assert.Equal(0, Run(NoArgs, "Yes", "Yes", "OK"));
        AssertPayload(target);
        Assert.Equal("1", Key(9));
        Assert.Equal("1", Key(13));
    }

    [Fact]
    public void DeveloperModeIsAskedUnlessEveryVersionIsSet()
    {
        Assert.Equal(0, Run(NoArgs, "Yes", "No", "OK"));
        AssertPayload(target);
        Assert.Null(Key(9));

        SetKeys("1");
        // With every version already set, there is no developer-mode question, only the install
        // and the final OK.
        Assert.Equal(0, Run(NoArgs, "Yes", "OK"));

        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Adobe\CSXS.11");
        Assert.Equal(0, Run(NoArgs, "Yes", "Yes", "OK"));
        Assert.Equal("1", Key(11));

        // A value of "0" counts as not enabled, so the question comes back.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS.12"))
            key.SetValue("PlayerDebugMode", "0");
        Assert.Equal(0, Run(NoArgs, "Yes", "Yes", "OK"));
        Assert.Equal("1", Key(12));
    }

    [Fact]
    public void ExistingInstallUpdatesUninstallsOrIsLeftAlone()
    {
        // Extracting straight into the target makes it look like an existing install.
        Assert.Equal(0, Run(new[] { "/extract", target }));
        SetKeys("1");
        // The changed bundled file shows whether an update rewrote it; the extra file sits outside
        // the payload.
        string bundled = Path.Combine(target, "index.html"), extra = Path.Combine(target, "extra.txt");
        File.WriteAllText(bundled, "changed");
        File.WriteAllText(extra, "mine");

        Assert.Equal(0, Run(NoArgs, "Cancel"));
        Assert.Equal("changed", File.ReadAllText(bundled));

        Assert.Equal(0, Run(NoArgs, "Yes", "OK"));
        // AssertPayload compares the whole file list, so the extra file is removed before the
        // check.
        File.Delete(extra);
        AssertPayload(target);

        Assert.Equal(0, Run(NoArgs, "No", "OK"));
        Assert.False(Directory.Exists(target));
    }

    // Calls Setup.Main; a timer clicks the given buttons in order. An unexpected dialog is closed
    // with its last button and fails the test, so a wrong sequence never hangs the run.
    private static int Run(string[] args, params string[] clicks)
    {
        int next = 0;
        bool wrong = false;
        using (Timer timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                // The timer fires inside the modal loop of each message box, so the visible form
                // is the current dialog.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                Button[] buttons = form.Controls.OfType<Button>().ToArray();
                Button button = buttons.FirstOrDefault(b => next < clicks.Length && b.Text == clicks[next]);
                // Pressing the last button closes the dialog, so Main can return and the failure
                // is reported.
                if (button == null) { wrong = true; button = buttons.Last(); }
                else next++;
                button.PerformClick();
            };
            timer.Start();
            // Main is a non-public static method of type Setup in the Setup assembly.
            int code = (int)Type.GetType("Setup, Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                                .Invoke(null, new object[] { args });
            Assert.False(wrong, "unexpected dialog after " + next + " clicks");
            Assert.Equal(clicks.Length, next);
            return code;
        }
    }

    private static void AssertPayload(string dir, [CallerFilePath] string source = "")
    {
        string stubs = Path.Combine(Path.GetDirectoryName(source), "..", "stubs", "extension");
        Func<string, string[]> files = root => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                                                        .Select(f => f.Substring(root.Length)).OrderBy(f => f).ToArray();
        string[] expected = files(stubs);
        Assert.Equal(expected, files(dir));
        foreach (string file in expected)
            Assert.Equal(File.ReadAllBytes(stubs + file), File.ReadAllBytes(dir + file));
    }

    private static void SetKeys(string value)
    {
        for (int v = 9; v <= 13; v++)
            if (value == null) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Adobe\CSXS." + v, false);
            else using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + v))
                key.SetValue("PlayerDebugMode", value);
    }

    private static string Key(int v)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\CSXS." + v))
            return (string)key?.GetValue("PlayerDebugMode");
    }
}
