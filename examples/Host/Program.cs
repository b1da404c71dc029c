// The host's part, which MAUI does on a device: build the app, create its window and start it, then show what it
// shows. MAUI is the host here through the stand-ins in stubs/.
using EvnoNex;
using EvnoNex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

var mauiApp = MauiProgram.CreateMauiApp();
var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
var window = app.SendStart();
var shell = (Shell)window.Page!;

// The licence gate runs as the app starts; give it the moment a device would.
for (var i = 0; i < 100 && shell.CurrentPage is MainPage; i++)
    await Task.Delay(20);

var licence = mauiApp.Services.GetRequiredService<ILicenseSpringService>();
Console.WriteLine($"Window: {window.Title}");
Console.WriteLine($"Tabs: {string.Join(", ", shell.Items.SelectMany(i => i.Items).Select(tab => tab.Items[0].Route))} (current: {shell.Items[0].Items[0].Title})");
Console.WriteLine($"Page opened: {shell.CurrentPage?.GetType().Name} ({shell.CurrentState.Location})");
Console.WriteLine($"Licence: {(await licence.CheckLicense() ? "valid" : licence.IsLicenseExpired() ? "none or expired" : "not checked")}, number: {licence.GetLicenseNumber() ?? "none"}");
