// Stand-in for the company's back-office API: runs the local server,
// e.g. dotnet run --project stubs/BackOffice -- --urls http://127.0.0.1:5080
var app = BackOffice.BackOfficeServer.Create(args);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"BackOffice stand-in on {string.Join(", ", app.Urls)}, data: {BackOffice.BackOfficeServer.DataFolder(app)}"));
app.Run();
