using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace Evtatia.Tests {
// Runs StudioUpdate.exe as a process against a studio and an installer compiled here.
public sealed class StudioUpdateTests : IDisposable {
    readonly string root = Path.Combine(Path.GetTempPath(), "evtatia-" + Guid.NewGuid().ToString("N"));
    readonly string studio, log, installer;

    public StudioUpdateTests() {
        string install = Path.Combine(root, "install");
        Directory.CreateDirectory(Path.Combine(install, "runtime"));
        File.WriteAllText(Path.Combine(install, "runtime", "node.exe"), "");
        studio = Path.Combine(install, "Evtatia.exe");
        log = Path.Combine(install, "log.txt");
        // The studio notes its version and arguments in log.txt beside itself.
        const string fake = "[assembly: System.Reflection.AssemblyFileVersion(\"{0}\")]\n" +
            "static class Fake {{ static void Main(string[] args) {{ System.IO.File.AppendAllText(System.IO.Path.Combine(" +
            "System.AppDomain.CurrentDomain.BaseDirectory, \"log.txt\"), \"{0} [\" + string.Join(\" \", args) + \"]\\n\"); }} }}";
        Compile(string.Format(fake, "1.0.0.0"), studio);
        string next = Path.Combine(root, "next.exe");
        Compile(string.Format(fake, "1.1.0.0"), next);
        string setup = Path.Combine(root, "setup.exe");
        Compile("using System.IO; static class Setup { static int Main(string[] args) {\n" +
            "if (args.Length != 2 || args[0] != \"/S\" || !args[1].StartsWith(\"/D=\")) return 3;\n" +
            "File.Copy(@\"" + next + "\", Path.Combine(args[1].Substring(3), \"Evtatia.exe\"), true); return 0; } }", setup);
        installer = Path.Combine(root, Hash(setup) + ".exe");
        File.Move(setup, installer);
    }

    public void Dispose() {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    static void Compile(string source, string output) {
        var options = new CompilerParameters(new[] { "System.dll" }, output) { GenerateExecutable = true };
        using (var compiler = new CSharpCodeProvider()) {
            var result = compiler.CompileAssemblyFromSource(options, source);
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
        }
    }

    static string Hash(string file) {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    static int Update(params string[] args) {
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudioUpdate.exe"),
            string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        using (var process = Process.Start(info)) {
            Assert.True(process.WaitForExit(120000));
            return process.ExitCode;
        }
    }

    string Log() => File.Exists(log) ? File.ReadAllText(log) : "";

    [Fact]
    public void ReplacesStoppedStudioAndStartsNewOne() {
        Assert.Equal(0, Update(studio, installer, Path.GetFileNameWithoutExtension(installer), "1.1.0"));
        Assert.Equal("1.1.0.0", FileVersionInfo.GetVersionInfo(studio).FileVersion);
        Assert.False(File.Exists(installer));
        // The new studio is started without waiting for it.
        for (int i = 0; i < 100 && !Log().Contains("1.1.0.0 []"); i++) Thread.Sleep(100);
        Assert.Equal("1.0.0.0 [--stop]\n1.1.0.0 []\n", Log());
    }

    [Fact]
    public void RefusesBeforeStoppingStudio() {
        string hash = Path.GetFileNameWithoutExtension(installer);
        Assert.Equal(2, Update(studio, installer, hash));
        Assert.Equal(1, Update(studio, installer, hash, "1.0.0"));
        File.AppendAllText(installer, " ");
        Assert.Equal(1, Update(studio, installer, hash, "1.1.0"));
        Assert.Equal("", Log());
        Assert.True(File.Exists(installer));
        Assert.Equal("1.0.0.0", FileVersionInfo.GetVersionInfo(studio).FileVersion);
    }
}
}
