/*
 * Runs payments through GeIdeaIntegrationComClass.doOperation and checks the JSON in the static
 * responseString, the port lookup, the failure reasons and the geideas.log contents. Each test
 * points XDG_DATA_HOME at its own temporary folder, which on Unix is where LocalApplicationData
 * resolves, so logs and portConfig.config stay per test. Environment variables are process-wide,
 * so the constructor resets the MADAAPI ones before each test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using GeIdeaIntegrationCom;
using Newtonsoft.Json.Linq;
using Xunit;

public class GeIdeaIntegrationComClassTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own fresh GUID folder.
    /// </summary>
    private String dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public GeIdeaIntegrationComClassTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("MADAAPI_PORT", "3");
        Environment.SetEnvironmentVariable("MADAAPI_RESULT", null);
        Environment.SetEnvironmentVariable("MADAAPI_RSPCODE", null);
        setPort("COM3");
    }

    public void Dispose()
    {
        Directory.Delete(dataHome, true);
    }

    /// <summary>
    /// Writes the portConfig.config file that doOperation reads from app data, as "portNo="
    /// followed by the port.
    /// </summary>
    private void setPort(String port)
    {
        Directory.CreateDirectory(Path.Combine(dataHome, "EvveVo", "GeIdea"));
        File.WriteAllText(Path.Combine(dataHome, "EvveVo", "GeIdea", "portConfig.config"), "portNo=" + port);
    }

    private JObject pay(String amount, bool expected)
    {
        Assert.Equal(expected, new GeIdeaIntegrationComClass().doOperation(amount));
        // responseString is static, so it is read right after the call it belongs to.
        return JObject.Parse(GeIdeaIntegrationComClass.responseString);
    }

    [Fact]
    public void purchaseReturnsTerminalAnswerAndLogsRequest()
    {
        String before = DateTime.Now.ToString("yyyyMMddHHmm");
        JObject resp = pay("10.50", true);
        String after = DateTime.Now.ToString("yyyyMMddHHmm");

        Assert.Equal("success", (String)resp["status"]);
        Assert.Equal("000", (String)resp["message"]["CODE"]);
        // Date plus time must match the minute read before or after the payment, which allows for
        // the clock passing a minute boundary.
        Assert.Contains((String)resp["message"]["DATE"] + (String)resp["message"]["TIME"], new[] { before, after });
        Assert.Equal("mada/SPAN", (String)resp["message"]["STR_SET_BATCH_NUMBER"]);
        // An amount of 10.50 is logged as 1050, in hundredths.
        Assert.Contains("1050;1;1!", File.ReadAllText(Path.Combine(dataHome, "EvveVo", "Logs", "geideas.log")));

        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE uses a comma as its decimal separator, so this checks that 12.34 still gives
            // 1234 whatever the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            pay("12.34", true);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Contains("::::1234;1;1!", File.ReadAllText(Path.Combine(dataHome, "EvveVo", "Logs", "geideas.log")));
    }

    [Fact]
    public void terminalFailuresGiveTheirReason()
    {
        Environment.SetEnvironmentVariable("MADAAPI_RESULT", "8");
        Assert.Equal("User Cancelled or Timeout", (String)pay("10.50", false)["reason"]);

        Environment.SetEnvironmentVariable("MADAAPI_RESULT", null);
        Environment.SetEnvironmentVariable("MADAAPI_RSPCODE", "100");
        Assert.Equal("Check GeIdea Device", (String)pay("10.50", false)["reason"]);
    }

    [Fact]
    public void portFromAppDataWithHashFallsBackToConfig()
    {
        String config = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "GeIdeaIntegration.config");
        String shipped = File.ReadAllText(config);
        try
        {
            setPort("COM#");
            // A port of COM# in app data makes the lookup fall back to the shipped config, which
            // is edited here to COM5.
            File.WriteAllText(config, shipped.Replace("COM#", "COM5"));
            Environment.SetEnvironmentVariable("MADAAPI_PORT", "5");
            Assert.Equal("success", (String)pay("10.50", true)["status"]);

            Environment.SetEnvironmentVariable("MADAAPI_PORT", "3");
            // With MADAAPI_PORT at 3 the configured COM5 no longer matches, so the payment fails
            // with this reason.
            Assert.Equal("Not able to open port", (String)pay("10.50", false)["reason"]);

            File.Delete(Path.Combine(dataHome, "EvveVo", "GeIdea", "portConfig.config"));
            File.WriteAllText(config, shipped.Replace("<add key=\"portNo\" value=\"COM#\" />", ""));
            // Payments with no port setting anywhere must fail without a null-reference message
            // reaching the log.
            pay("10.50", false);
            File.Delete(config);
            pay("10.50", false);
            Assert.DoesNotContain("Object reference", File.ReadAllText(Path.Combine(dataHome, "EvveVo", "Logs", "geideas.log")));
        }
        finally
        {
            // The shipped config sits beside the test assembly and other tests share it, so it is
            // always restored.
            File.WriteAllText(config, shipped);
        }
    }

    [Fact]
    public void emptyAmountGivesFailure()
    {
        JObject resp = pay("", false);
        Assert.Equal("failure", (String)resp["status"]);
        Assert.Equal("Check GeIdea Device", (String)resp["message"]["error"]);
    }
}
