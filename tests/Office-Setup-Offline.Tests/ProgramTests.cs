/*
 * Checks the program's exit codes and whether it starts a setup run, by driving the real program
 * from start to end. The constructor gives each test a fresh copy of the build output and removes
 * the setup log. Start launches the program and runs the test's key and click actions while it is
 * up, using Window to find windows by exact title and Keys to type into them. Whether the setup
 * log appears, and what it holds, shows whether a setup run was started and with which arguments.
 */
using System.Diagnostics;
using Xunit;

// Runs the built program as a user does: mono in a copy of its output folder,
// its windows under the X display of xvfb-run, keys and clicks sent by xdotool.
public class ProgramTests : IDisposable
{
    private const string Title = "Office LTSC Professional Plus 2024";

    /// <summary>
    /// The name is random, and xUnit builds a new instance for each test, so each test works on its
    /// own copy.
    /// </summary>
    private readonly string folder =
        Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    private Process program;

    public ProgramTests()
    {
        string built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../src/Office-Setup-Offline/bin/Debug/net48"));

        foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the build folder, so built/Setup/setup.exe
            // becomes folder/Setup/setup.exe.
            string copy = folder + file.Substring(built.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }

        // Removes any log that came with the build output, so a log seen later was written during
        // this test.
        File.Delete(Setup("setup.log"));
    }

    public void Dispose()
    {
        if (program != null && !program.HasExited)
        {
            // This runs when Start's wait timed out or an action threw, so no program outlives its
            // test.
            program.Kill();
        }

        Directory.Delete(folder, true);
    }

    private string Setup(string name) => Path.Combine(folder, "Setup", name);

    private int Start(string arguments = "", Action use = null)
    {
        program = Process.Start("mono",
            "\"" + Path.Combine(folder, "Office-Setup-Offline.exe") + "\" " + arguments);
        // The actions run while the program is up, and the 20 s wait only begins after they
        // return.
        use?.Invoke();
        Assert.True(program.WaitForExit(20000), "the program did not end");
        return program.ExitCode;
    }

    private static string Xdotool(string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
        info.RedirectStandardOutput = true;

        using (Process xdotool = Process.Start(info))
        {
            // Reads all output before waiting, so a full pipe cannot keep xdotool from exiting.
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output;
        }
    }

    // Waits until `count` visible windows bear the title; returns the newest.
    private static string Window(string title, int count = 1)
    {
        // Checks up to 100 times and sleeps 200 ms after each miss, about 20 s in all, with no
        // sleep before the first check.
        for (int i = 0; i < 100; i++, Thread.Sleep(200))
        {
            string[] windows = Xdotool("search --onlyvisible --name \"^" + title + "$\"")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            if (windows.Length >= count)
            {
                // Ids are compared as numbers, because as strings "9" would sort after "10".
                return windows.OrderBy(long.Parse).Last();
            }
        }

        throw new TimeoutException("no window " + title);
    }

    private static void Keys(string window, string keys)
    {
        // --sync waits until the window has focus before the keys are sent, 100 ms apart.
        Xdotool("windowfocus --sync " + window + " key --delay 100 " + keys);
    }

    // After a message box the focus does not come back to the window: Cancel is clicked.
    private void AssertWindowStaysAndCancelClosesIt(string window)
    {
        // If the program is still running after 1 s, the message box did not end it.
        Assert.False(program.WaitForExit(1000), "the window closed");
        Xdotool("mousemove --window " + window + " 425 165 click 1");
    }

    private string SetupLog()
    {
        // Waits up to 50 × 100 ms for the log to appear; if it never does, ReadAllText throws and
        // the test fails.
        for (int i = 0; i < 50 && !File.Exists(Setup("setup.log")); i++)
        {
            Thread.Sleep(100);
        }

        return File.ReadAllText(Setup("setup.log")).Trim();
    }

    [Fact]
    public void VerifyPassesWhenAllFilesAreUnchanged()
    {
        Assert.Equal(0, Start("--verify"));
    }

    [Fact]
    public void VerifyFailsOnAMissingOrAlteredFile()
    {
        File.Delete(Setup("entfernen.xml"));
        Assert.Equal(1, Start("--verify"));

        // The copy keeps the file name but changes its content.
        File.Copy(Setup("configuration.xml"), Setup("entfernen.xml"));
        Assert.Equal(1, Start("--verify"));
    }

    [Fact]
    public void OtherArgumentsExitWith2()
    {
        Assert.Equal(2, Start("--help"));
    }

    [Fact]
    public void StartWithAnAlteredFileShowsAnErrorAndExitsWith1()
    {
        File.AppendAllText(Setup("setup.exe"), "#");

        // Return confirms the error box titled Office 2024.
        Assert.Equal(1, Start(use: () => Keys(Window("Office 2024"), "Return")));
    }

    [Fact]
    public void InstallStartsSetupWithTheChosenLanguage()
    {
        // Down moves the choice one step before Return, so the expected file is
        // configuration-deutsch.xml.
        Assert.Equal(0, Start(use: () => Keys(Window(Title), "Down Return")));
        Assert.Equal("/configure " + Setup("configuration-deutsch.xml"), SetupLog());
    }

    [Fact]
    public void InstallWithAFileAlteredAfterTheStartStartsNothing()
    {
        Assert.Equal(0, Start(use: () =>
        {
            string window = Window(Title);
            // The file changes after the window is shown, so only a check made at Install can
            // notice it.
            File.AppendAllText(Setup("configuration-english.xml"), " ");
            Keys(window, "Return");
            Keys(Window("Office 2024"), "Return");
            AssertWindowStaysAndCancelClosesIt(window);
        }));
        Assert.False(File.Exists(Setup("setup.log")));
    }

    [Fact]
    public void RemoveAnsweredYesStartsSetupWithEntfernen()
    {
        Assert.Equal(0, Start(use: () =>
        {
            Keys(Window(Title), "Tab Tab space");
            // The question box has the same title, so Window waits for a second match, and Return
            // answers yes.
            Keys(Window(Title, 2), "Return");
        }));
        Assert.Equal("/configure " + Setup("entfernen.xml"), SetupLog());
    }

    [Fact]
    public void RemoveAnsweredNoStartsNothing()
    {
        Assert.Equal(0, Start(use: () =>
        {
            string window = Window(Title);
            Keys(window, "Tab Tab space");
            // Pressing n answers no.
            Keys(Window(Title, 2), "n");
            AssertWindowStaysAndCancelClosesIt(window);
        }));
        Assert.False(File.Exists(Setup("setup.log")));
    }

    [Fact]
    public void EscapeClosesTheWindowAndStartsNothing()
    {
        Assert.Equal(0, Start(use: () => Keys(Window(Title), "Escape")));
        Assert.False(File.Exists(Setup("setup.log")));
    }
}
