// Runs the Google Play Developer API stand-in: dotnet run --project stubs/google-play -- --urls http://127.0.0.1:5302
var app = Microsoft.AspNetCore.Builder.WebApplication.Create(args);
new Stubs.GooglePlay.GooglePlayStub().Map(app);
app.Run();
