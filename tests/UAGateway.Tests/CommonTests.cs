/*
 * Checks the gateway's settings file, support configuration, logging and certificate helpers
 * against real files in new temporary directories. Each test makes its own directory with TempDir,
 * writes or leaves out the input files, builds the class under test on those paths, and asserts
 * what it reads or writes. The assembly attribute turns off parallel test runs, so tests that
 * share Serilog's static Log or the plugin's recorded calls run one at a time.
 */
using common;
using kepserver_ua_connection;
using Opc.Ua;
using opc_ua_dotnet_std_core_sdk;
using Serilog;
using System.Security.Cryptography.X509Certificates;
using UAGSettings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UAGateway.Tests;

public class CommonTests
{
    /// <summary>
    /// Each call creates a new, uniquely named directory under the system temp path, so no test
    /// sees another test's files.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("uag-").FullName;

    [Fact]
    public void SettingsFileReadsBothPortsAndKeepsDefaultsForMissingOrMalformedFile()
    {
        // The value is thrown away; the read only makes sure TestAppData has been accessed before
        // the settings class runs.
        _ = TestAppData.Path;
        string dir = TempDir();
        string good = Path.Combine(dir, "good.json"), bad = Path.Combine(dir, "bad.json");
        File.WriteAllText(good, "{\"uagPlugin\":{\"grpcPort\":1001},\"uagService\":{\"grpcPort\":1002}}");
        // The JSON in bad.json stops partway through, so it cannot be parsed.
        File.WriteAllText(bad, "{\"uagPlugin\":{\"grpcPort\":");

        var read = new UAGatewaySettingsFile(good).settings;
        Assert.Equal((1001, 1002), (read.uagPlugin.grpcPort, read.uagService.grpcPort));
        // Both a file that cannot be parsed and a file that does not exist must give the defaults
        // 57912 and 58012. Neither case may throw.
        foreach (string path in new[] { bad, Path.Combine(dir, "missing.json") })
        {
            var settings = new UAGatewaySettingsFile(path).settings;
            Assert.Equal((57912, 58012), (settings.uagPlugin.grpcPort, settings.uagService.grpcPort));
        }
    }

    [Fact]
    public void SupportConfigurationIsCreatedFromTheResourceOnFirstRun()
    {
        string ini = Path.Combine(TempDir(), "support_configuration.ini");
        var configuration = new SupportConfiguration();
        // No ini file exists at this path yet, so Load has to write it first and then read it into
        // the configuration.
        new SupportConfigurationManager(ini).Load(configuration);

        Assert.Contains("[trace:service]", File.ReadAllText(ini));
        Assert.Equal(ISupportConfiguration.TraceLevel.Informational, configuration.traceServiceLevel);
        Assert.Equal(ISupportConfiguration.TraceLevel.Warning, configuration.traceStackLevel);
        // 10485760 bytes is 10240 KB multiplied by 1024.
        Assert.Equal(10485760, configuration.traceServiceSize_nBytes);
    }

    [Fact]
    public void SupportConfigurationFallsBackToDefaultsForInvalidValues()
    {
        string ini = Path.Combine(TempDir(), "support_configuration.ini");
        // The service section holds an unknown level, 10240 KB and 7 days. The stack section holds
        // a malformed level, 2097152 KB and 91 days.
        File.WriteAllText(ini, "[trace:service]\nTrace Level=Verbose\nTrace Log KB=10240\nTrace Log Days=7\n" +
            "[trace:stack]\nTrace Level=Debug!\nTrace Log KB=2097152\nTrace Log Days=91\n");
        var configuration = new SupportConfiguration();
        new SupportConfigurationManager(ini).Load(configuration);

        // The assertions show the mapping: both unrecognised levels become None, 7 days is kept,
        // 91 days is replaced by the default, and the stack size ends up as 2097152 bytes.
        Assert.Equal(ISupportConfiguration.TraceLevel.None, configuration.traceServiceLevel);
        Assert.Equal(ISupportConfiguration.DefaultTraceSize_nBytes, configuration.traceServiceSize_nBytes);
        Assert.Equal(7, configuration.traceServiceMinDaysToPreserve);
        Assert.Equal(ISupportConfiguration.TraceLevel.None, configuration.traceStackLevel);
        Assert.Equal(2097152, configuration.traceStackSize_nBytes);
        Assert.Equal(ISupportConfiguration.DefaultMinDaysToPreserve, configuration.traceStackMinDaysToPreserve);
    }

    [Fact]
    public void ServiceLogIsWrittenAtTheConfiguredLevelAndNotBelow()
    {
        string dir = TempDir();
        // The first and fifth arguments are the service and stack trace levels. The nulls leave
        // every other setting to the class.
        var configuration = new SupportConfiguration("Warning", null, null, null, "Error", null, null, null);
        // The logger adds text after the underscore in the file name, so the file is found later
        // by the pattern uag_*.log.
        LoggingUtils.InitializeLogging(Path.Combine(dir, "uag_.log"), Path.Combine(dir, "stack_.log"), configuration);
        Log.Information("below the level");
        Log.Warning("at the level");
        // CloseAndFlush has to run before the file is read; otherwise buffered lines may not be
        // written yet.
        Log.CloseAndFlush();

        string log = File.ReadAllText(Directory.GetFiles(dir, "uag_*.log").Single());
        Assert.Contains("at the level", log);
        Assert.DoesNotContain("below the level", log);
    }

    [Fact]
    public void MelvilinCertificateIsCopiedOnceIntoTheTrustFolder()
    {
        string own = TempDir(), trust = Path.Combine(TempDir(), "trust");
        // The server copies gateway.der from the first directory into the second, trust directory.
        var server = new MelvilinUAServer(new FileOps(), own, trust);

        server.UpdateCertificate(); // no certificate yet: warns, copies nothing
        Assert.False(Directory.Exists(trust));

        File.WriteAllText(Path.Combine(own, "gateway.der"), "first");
        server.UpdateCertificate();
        Assert.Equal("first", File.ReadAllText(Path.Combine(trust, "gateway.der")));

        File.WriteAllText(Path.Combine(own, "gateway.der"), "second");
        server.UpdateCertificate();
        // The file already in the trust folder is not overwritten, so the changed source is
        // ignored.
        Assert.Equal("first", File.ReadAllText(Path.Combine(trust, "gateway.der")));

        var failing = new MelvilinUAServer(new FileOps(), Path.Combine(own, "missing"), trust);
        // A source directory that does not exist makes UpdateCertificate throw
        // InvalidOperationException, with the DirectoryNotFoundException as its inner exception.
        Assert.IsType<DirectoryNotFoundException>(Assert.Throws<InvalidOperationException>(failing.UpdateCertificate).InnerException);
    }

    [Fact]
    public void CertificateValidatorResetsValidatedCertificatesBeforeValidating()
    {
        var calls = new List<string>();
        // The two delegates only record their names, so the list shows the order in which the
        // validator calls them.
        var validator = new UAGatewayCertificateValidator(new ApplicationConfiguration { SecurityConfiguration = new SecurityConfiguration() },
            () => calls.Add("reset"), _ => calls.Add("validate"));

        // An empty collection is enough, because the test checks only the order of the calls.
        validator.Validate(new X509Certificate2Collection());

        Assert.Equal(new[] { "reset", "validate" }, calls);
    }
}
