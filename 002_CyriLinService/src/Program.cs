using CyriLin.Service;

// Служба Windows; вне Windows тот же запуск работает как консольный процесс.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "CyriLinService");
builder.Services.AddSingleton<TunnelEngine>();
builder.Services.AddHostedService<PipeService>();
builder.Build().Run();
