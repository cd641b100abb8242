// Stand-in for the servers the app calls: builds the web application with the DataGate API under
// /webcorr/api and the map web services under /maps/api, bound to 127.0.0.1 only. Tests call
// Server.Build(new[] { "--urls=http://127.0.0.1:0" }) and StartAsync() it in-process.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WebServices
{
    public static class Server
    {
        public const int DefaultPort = 5080;

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = Path.GetDirectoryName(typeof(Server).Assembly.Location)
            });

            string urls = builder.Configuration["urls"];
            if (string.IsNullOrEmpty(urls))
            {
                string port = Environment.GetEnvironmentVariable("WEBSERVICES_PORT");
                urls = "http://127.0.0.1:" + (string.IsNullOrEmpty(port) ? DefaultPort.ToString() : port);
                builder.WebHost.UseUrls(urls);
            }
            foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string host = new Uri(url.Trim()).Host;
                if (host != "127.0.0.1" && host != "localhost")
                {
                    throw new ArgumentException("WebServices binds to 127.0.0.1 only, not " + url);
                }
            }

            WebApplication app = builder.Build();
            IConfiguration config = app.Configuration;

            // Any failure inside a DataGate call answers in the DataGate's error form.
            app.Use(async (context, next) =>
            {
                try
                {
                    await next(context);
                }
                catch (Exception ex) when (!context.Response.HasStarted)
                {
                    app.Logger.LogError(ex, "Request {Path} failed", context.Request.Path);
                    context.Response.Clear();
                    await DataGateApi.Error(ErrorCode.ServerError, "Server error: " + ex.Message).ExecuteAsync(context);
                }
            });

            string dataDir = Path.GetFullPath(config["DataGate:DataDir"] ?? "webservices-data");
            var store = new DataGateStore(Path.Combine(dataDir, "surveys"));
            var users = config.GetSection("DataGate:Users").Get<UserAccount[]>() ?? Array.Empty<UserAccount>();
            TimeSpan tokenLifetime = config.GetValue("DataGate:TokenLifetime", TimeSpan.FromHours(8));
            string version = config["DataGate:Version"] ?? "1.0.0.0";
            DataGateApi.Map(app, store, users, tokenLifetime, version);

            var places = config.GetSection("Geocoding:Places").Get<Place[]>() ?? Array.Empty<Place>();
            MapApi.Map(app, places);

            app.Lifetime.ApplicationStarted.Register(() =>
                app.Logger.LogInformation("WebServices on {Urls}: DataGate {Base}/webcorr, data in {DataDir}, {Users} user(s), {Places} place(s)",
                    string.Join(" ", app.Urls), app.Urls.FirstOrDefault(), dataDir, users.Length, places.Length));
            return app;
        }
    }
}
