// Runs the Microsoft Store submission API stand-in: dotnet run --project stubs/microsoft-store -- --urls http://127.0.0.1:5303
var app = Microsoft.AspNetCore.Builder.WebApplication.Create(args);
new Stubs.MicrosoftStore.MicrosoftStoreStub().Map(app);
app.Run();
