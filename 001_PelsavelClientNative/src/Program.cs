/*
 * Lets AppUpdates.Start handle the launch first and exits if it returns true. Otherwise it loads
 * the endpoint settings, applies any --server and --pin overrides, validates them and runs the
 * client window, showing any exception's message through ClientWindow.Error.
 */
using Pelsavel.Core;

namespace Pelsavel.Client.Native;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            if (AppUpdates.Start("cliente-win",
                typeof(Program).Assembly.GetName().Version, args)) return;
            EndpointConfig endpoint = EndpointConfig.Load();
            // index + 1 < Length guarantees each flag has a value after it, and ++index skips that
            // value. A trailing flag with no value, and any unknown argument, is ignored.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                if (args[index] == "--server")
                    endpoint = endpoint with { ServerUrl = args[++index] };
                else if (args[index] == "--pin")
                    endpoint = endpoint with { CertificatePin = args[++index] };
            }
            endpoint.Validate();
            using ClientWindow window = new(endpoint);
            window.Run();
        }
        catch (Exception exception) { ClientWindow.Error(exception.Message); }
    }
}
