// Stand-ins for the servers outside this repository that Prisara talks to. One program hosts them
// all on one address (default http://127.0.0.1:5080), each under its own path; see the README.
using Prisara.Stubs;

var app = StandIns.Build(args);
app.Run();

namespace Prisara.Stubs
{
    public static class StandIns
    {
        /// <summary>
        /// Builds the host with every stand-in mapped. <paramref name="urls"/> overrides
        /// <c>--urls</c>; tests pass <c>http://127.0.0.1:0</c> and read the bound address from
        /// <c>app.Urls</c> after starting it.
        /// </summary>
        public static WebApplication Build(string[] args, string? urls = null)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(urls ?? Arg(args, "--urls") ?? "http://127.0.0.1:5080");
            var app = builder.Build();
            GameRegistryStandIn.Map(app.MapGroup("/games"));
            ChatStandIn.Map(app, "/freechat");
            CaStandIn.Map(app, args);
            MailDirectoryStandIn.Map(app, "/mail/apicalls");
            return app;
        }

        /// <summary>"--name value" or "--name=value"; the first match wins.</summary>
        public static string? Arg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return args[i + 1];
                if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return args[i][(name.Length + 1)..];
            }
            return null;
        }
    }
}
