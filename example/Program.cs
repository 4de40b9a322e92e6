// Usage: dotnet run --project example -- "SERVER LIST" USER PASSWORD
var installer = new GarsaVio.SpInstaller();
string servers = installer.GetSQLList(args[0], args[1], args[2]);
System.Console.WriteLine(servers);
foreach (string server in servers.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
    System.Console.WriteLine(server + ": " + installer.GetDBList(server, args[1], args[2], "1"));
