// Example host of the embedded activation seam: opens the NLM activation dialog the way a host
// application (the ZENRATOR ribbon) does, then shows whether a seat pool was written. Windows only.
//   ActivatorHost [product] [major] [key] [xml path]
using System.Windows;
using ZENRATOR.NetworkLicenseManager.Ui;

namespace ActivatorHost;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            var context = new ActivationContext(
                ProductName: args.ElementAtOrDefault(0) ?? "Civil Site Design",
                MajorVersion: int.TryParse(args.ElementAtOrDefault(1), out var major) ? major : 27,
                SuggestedKey: args.ElementAtOrDefault(2),
                TargetXmlPath: args.ElementAtOrDefault(3),
                SessionId: Guid.NewGuid().ToString("D"));
            var written = await NetworkLicenseActivator.ShowActivationDialogAsync(context);
            MessageBox.Show(written ? "The seat pool was written." : "No seat pool was written.", "Activator host");
            app.Shutdown(written ? 0 : 1);
        };
        app.Run();
    }
}
