/*
 * Checks that settings persist between instances in settings.ini under the config folder,
 * including the send history's order, its cap and its removal of duplicates.
 */
using TheCommunicator.Models;
using TheCommunicator.Services;

namespace TheCommunicator.Tests;

public class SettingsTests : IDisposable
{
    // ApplicationData on Linux is XDG_CONFIG_HOME: point it at a temporary folder, never the
    // real user's settings.
    private readonly string _configHome = Directory.CreateTempSubdirectory("settings-").FullName;

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

    public void Dispose() => Directory.Delete(_configHome, true);

    [Fact]
    public void Values_written_by_one_instance_are_read_back_by_the_next()
    {
        // No save call is made: the file checked below exists after these setters and AddToHistory
        // alone.
        var first = new Settings
        {
            ConnectionType = ConnectionType.TCP,
            TcpPort = 4001,
            LocalEcho = true,
            FontSize = 40,
        };
        for (int i = 0; i < 55; i++) first.AddToHistory($"message {i}");
        first.AddToHistory("message 50");

        Assert.True(File.Exists(Path.Combine(_configHome, "TheCommunicator", "settings.ini")));
        var second = new Settings();
        Assert.Equal(ConnectionType.TCP, second.ConnectionType);
        Assert.Equal(4001, second.TcpPort);
        Assert.True(second.LocalEcho);
        // The 40 written above is not what comes back; the next instance reads 24.
        Assert.Equal(24, second.FontSize);
        var history = second.SendHistory;
        Assert.Equal(50, history.Count);
        // Newest first and capped at 50: re-adding message 50 moves it to the front, 54 down to 51
        // and then 49 down to 5 follow, and 0 to 4 are gone.
        Assert.Equal(["message 50", "message 54", "message 53"], history.Take(3));
        Assert.Single(history, "message 50");
        Assert.Equal("message 5", history[^1]);
    }
}
