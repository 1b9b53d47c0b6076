using Dalvato.Go.Upgrader.Properties;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The tests start shell scripts and copies of /bin/sleep.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Dalvato.Go.Upgrader.Tests;

/// <summary>
/// Each test runs in a new working folder, where the program's Windows paths are relative folders, with
/// the stand-ins first on PATH and the trace captured.
/// </summary>
public abstract class WorkingFolder : IDisposable
{
    protected const string Televis = "C:\\Dalvato\\Televis";
    protected const string GoBin = "C:\\Dalvato\\Televis\\bin";

    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly TextWriter _previousOut = Console.Out;
    private readonly StringWriter _trace = new();
    private readonly List<System.Diagnostics.Process> _processes = new();

    protected WorkingFolder()
    {
        Folder = Directory.CreateTempSubdirectory("upgrader-").FullName;
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(_trace);

        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stubs))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        Settings.Default["WaitingTimeBetweenServiceStartStopAttempts"] = TimeSpan.Zero;
    }

    protected string Folder { get; }

    protected string Trace => _trace.ToString();

    /// <summary>
    /// Writes a file below the working folder, making its folders; an executable one is a shell script.
    /// </summary>
    protected static string Write(string path, string content = "", bool executable = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, executable ? "#!/bin/sh\n" + content + "\n" : content);
        if (executable)
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        return path;
    }

    /// <summary>
    /// Starts a long sleep under the given process name.
    /// </summary>
    protected System.Diagnostics.Process StartProcessNamed(string name)
    {
        var program = Path.Combine(Folder, name);
        File.Copy("/bin/sleep", program);
        var process = System.Diagnostics.Process.Start(program, "60");
        _processes.Add(process);
        return process;
    }

    public void Dispose()
    {
        _processes.ForEach(p => { if (!p.HasExited) p.Kill(); });
        Console.SetOut(_previousOut);
        Directory.SetCurrentDirectory(_previousFolder);
        Directory.Delete(Folder, recursive: true);
    }
}
