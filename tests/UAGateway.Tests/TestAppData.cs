using common;

namespace UAGateway.Tests;

/// <summary>
/// Points the program's app data path at a temporary folder, as a user does: product.ini beside the binary, then
/// Utilities.Initialize(). Done once per test run, before anything reads the path.
/// </summary>
public static class TestAppData
{
    private static readonly Lazy<string> path = new(() =>
    {
        string appData = Directory.CreateTempSubdirectory("uag-tests-").FullName;
        File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "product.ini"), $"[Paths]\nAppData={appData}\n");
        Directory.CreateDirectory(GatewayConfigurationsPath(appData));
        Utilities.Initialize();
        return appData;
    });

    public static string Path => path.Value;

    private static string GatewayConfigurationsPath(string appData) => System.IO.Path.Combine(appData, "VALBEZA", "Fenvovo Server", "V7", "UA Gateway");
}
