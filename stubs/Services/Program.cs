// Stand-in server for the remote services the parts call: the host's own server (tag lists),
// Google Calendar v3, the Microsoft Graph calendar view and Exchange Web Services FindItem.
// It serves what the JSON data file given at start holds:
//   dotnet run --project stubs/Services -- <data.json> [--urls http://127.0.0.1:5080]
StandInServices.Server.Build(args[0], args.Skip(1).ToArray()).Run();
