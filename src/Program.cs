/*
 * Starts the web host in the background, then gives the main thread to the tray loop, which blocks
 * until the tray application exits. The settings, print and coupon services are singletons shared
 * by every request, and the OCR client gets its HttpClient from the client factory.
 */
using System.Windows.Forms;
using PrintSharp;
using PrintSharp.Conventions;
using PrintSharp.Logging;
using PrintSharp.Services;

// The program's folder holds appsettings.json, wherever the program is started from.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

builder.Logging.AddProvider(new LogglyProvider());

builder.Services
    .AddControllers(options => options.Conventions.Add(new ApiRoutePrefixConvention("api")))
    .AddNewtonsoftJson();

builder.Services.AddSingleton<ISettingsService, SettingsService>();
builder.Services.AddSingleton<IPrintService, PrintService>();
builder.Services.AddSingleton<ICouponService, CouponService>();
builder.Services.AddHttpClient<IOcrService, OcrService>();
builder.Services.AddHostedService<SpoolerWorker>();

var app = builder.Build();

app.MapControllers();

await app.StartAsync();

Application.Run(new TrayApplicationContext(app));
