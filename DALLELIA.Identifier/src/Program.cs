using System.Runtime.InteropServices;
using DALLELIA.Identifier;

// Khởi động không khay (ngoài Windows): như Main của ứng dụng khay, chạy tới Ctrl+C / SIGTERM.
var host = new IdentifierHost(null, 8767);
await host.StartAsync(Path.Combine(AppContext.BaseDirectory, "web"));
var stop = new TaskCompletionSource();
using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
await host.StopAsync();
