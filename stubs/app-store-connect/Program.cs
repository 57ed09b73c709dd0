// Runs the App Store Connect stand-in: dotnet run --project stubs/app-store-connect -- --urls http://127.0.0.1:5301
var app = Microsoft.AspNetCore.Builder.WebApplication.Create(args);
new Stubs.AppStoreConnect.AppStoreConnectStub().Map(app);
app.Run();
