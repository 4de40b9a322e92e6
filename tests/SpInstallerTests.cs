using System.IO;
using GarsaVio;
using Xunit;

public class SpInstallerTests
{
    const string Password = "Stub#Pass1";
    static readonly SpInstaller Installer = new SpInstaller();

    static SpInstallerTests() => new SqlServerStub().Start(new string[0]);

    // Starts another stand-in whose master lists the given rows, with an empty AA_Release in each named database.
    static string Server(int port, string master, params string[] databases)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "master.sql"), "CREATE TABLE sysdatabases(dbid, name); CREATE TABLE sysaltfiles(dbid, fileid, name);" + master);
        foreach (string db in databases) File.WriteAllText(Path.Combine(dir, db + ".sql"), "CREATE TABLE AA_Release(Release, Date_Updated);");
        new SqlServerStub().Start(new[] { port.ToString(), "sa", Password, dir });
        // The server name is the host and port joined by a comma, the form the tests pass to
        // SpInstaller.
        return "localhost," + port;
    }

    [Fact]
    public void GetSQLListKeepsAnsweringServersReversed()
    {
        // Of the three names, the two that answer come back in reverse order joined by a comma,
        // and nosuchhost is dropped. A wrong password leaves none.
        Assert.Equal("LOCALHOST,localhost", Installer.GetSQLList("localhost nosuchhost LOCALHOST", "sa", Password));
        Assert.Equal("", Installer.GetSQLList("localhost", "sa", "wrong"));
        Assert.Equal("127.0.0.1", Installer.GetSQLList("127.0.0.1", "sa", Password));
    }

    [Fact]
    public void GetDBListGivesNewestReleaseOfEachProductDatabase()
    {
        // More calls than the connection pool holds (100).
        for (int i = 0; i < 100; i++) Installer.GetDBList("localhost", "sa", Password, "1");
        Assert.Equal("CallDir;5.2|Phones;3.0", Installer.GetDBList("localhost", "sa", Password, "1"));
    }

    [Fact]
    public void GetDBListErrors()
    {
        Assert.StartsWith("Error (Open) - ", Installer.GetDBList("localhost", "sa", "wrong", "1"));
        string noRelease = Server(14331, "INSERT INTO sysdatabases VALUES (5, 'Empty'); INSERT INTO sysaltfiles VALUES (5, 1, 'ADV2_Empty');", "Empty");
        Assert.StartsWith("Error (SQL Server) - ", Installer.GetDBList(noRelease, "sa", Password, "1"));
        Assert.Equal("", Installer.GetDBList(Server(14332, ""), "sa", Password, "1"));
    }
}
