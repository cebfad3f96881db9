/*
 * Checks GoProBleController and the byte-level helpers of GoProBleProtocol without a real camera:
 * the DORDARIA_BLE_SIM environment variable switches the controller to its simulator, and options
 * after the comma, such as drop:1 or mute, pick a fault for it to show. The variable is
 * process-wide, so each controller test sets it first. One test changes it between two calls on
 * the same controller and gets different answers, so the Bluetooth check reads it on each call.
 * Controller tests connect, send commands and poll status; protocol tests feed fixed byte arrays
 * through the packetizer, the accumulator and the parsers.
 */
using System.Reflection;
using DordaRia.Sections;
using P = DordaRia.Sections.GoProBleProtocol;

namespace DordaRia.Tests;

// The Control section's jobs through GoProBleController against the simulated camera (DORDARIA_BLE_SIM).
public class CameraControllerTests
{
    /// <summary>
    /// The address the simulator answers to; ScanAsync reports it, and the last test finds any
    /// other address unreachable.
    /// </summary>
    const ulong Camera = 0xD4D9193A4821;

    static async Task<GoProBleController> ConnectAsync(string sim = "1")
    {
        // Set before connecting; options after "1," change how the simulated camera behaves.
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", sim);
        var c = new GoProBleController();
        await c.ConnectAsync(Camera);
        return c;
    }

    [Fact]
    public async Task BluetoothCheckSeesRadioOnlyWhenThere()
    {
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", null);
        using var c = new GoProBleController();
        // With the variable cleared there is no radio: the check returns false, and a scan throws
        // NoRadio rather than returning an empty list.
        Assert.False(await c.IsBluetoothAvailableAsync());
        var ex = await Assert.ThrowsAsync<GoProBleException>(() => c.ScanAsync(TimeSpan.FromSeconds(1)));
        Assert.Equal(GoProBleError.NoRadio, ex.Error);
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", "1");
        Assert.True(await c.IsBluetoothAvailableAsync());
    }

    [Fact]
    public async Task ScanListsTheCameraWithItsSignalAndNothingElse()
    {
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", "1");
        using var c = new GoProBleController();
        var found = await c.ScanAsync(TimeSpan.FromSeconds(1.2));
        var cam = Assert.Single(found);
        Assert.Equal(("GoPro 4821", Camera), (cam.Name, cam.BluetoothAddress));
        Assert.InRange(cam.SignalDbm, (short)-70, (short)-50);
    }

    [Fact]
    public async Task ConnectHandshakesAndReadsStatus()
    {
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", "1");
        using var c = new GoProBleController();
        var notices = new List<string>();
        c.Notice += (_, m) => notices.Add(m);
        await c.ConnectAsync(Camera, "My Max");
        Assert.True(c.IsConnected);
        Assert.Equal("My Max", c.ConnectedDeviceName);
        // The last Notice raised while connecting begins with Connected.
        Assert.StartsWith("Connected.", notices.Last());
        var s = await c.PollStatusAsync();
        Assert.InRange(s.BatteryPercent, 1, 100);
        Assert.True(s.SdRemainingKilobytes > 0);
        // Remaining recording time must agree with the card space at about 12,100 to 12,300 kB per
        // second of video.
        Assert.InRange((long)s.RemainingVideoSeconds, s.SdRemainingKilobytes / 12300, s.SdRemainingKilobytes / 12100);
    }

    [Fact]
    public async Task RecordHilightStopAreReflectedInStatus()
    {
        using var c = await ConnectAsync();
        await c.SetPresetAsync(GoProPresetGroup.Video);
        await c.StartRecordingAsync();
        try
        {
            var before = await c.PollStatusAsync();
            Assert.True(before.EncodingActive);
            await c.SendHighlightAsync();
            // The pause gives the simulated recording time to use more card space before the
            // second poll.
            await Task.Delay(300);
            Assert.True((await c.PollStatusAsync()).SdRemainingKilobytes < before.SdRemainingKilobytes);
        }
        finally { await c.StopRecordingAsync(); }
        Assert.False((await c.PollStatusAsync()).EncodingActive);
    }

    [Fact]
    public async Task PhotoSwitchesToPhotoAndUsesCardSpace()
    {
        using var c = await ConnectAsync();
        var before = await c.PollStatusAsync();
        await c.TakePhotoAsync();
        var after = await c.PollStatusAsync();
        // Flat mode 17 is also what the presets test reads after choosing Photo; one photo takes 9
        // × 1024 kB.
        Assert.Equal(17, after.FlatMode);
        Assert.False(after.EncodingActive);
        Assert.Equal(9 * 1024, before.SdRemainingKilobytes - after.SdRemainingKilobytes);
    }

    [Fact]
    public async Task PresetsChangeTheCamerasMode()
    {
        using var c = await ConnectAsync();
        foreach (var (group, mode) in new[] { (GoProPresetGroup.Timelapse, 13), (GoProPresetGroup.Photo, 17), (GoProPresetGroup.Video, 12) })
        {
            await c.SetPresetAsync(group);
            Assert.Equal(mode, (await c.PollStatusAsync()).FlatMode);
        }
    }

    [Fact]
    public async Task KeepAliveIsAnswered()
    {
        using var c = await ConnectAsync();
        // The keep-alive sender is private; reflection calls it while connected, where it must
        // succeed, and after Disconnect, where it must throw NotConnected.
        var send = typeof(GoProBleController).GetMethod("SendKeepAliveAsync", BindingFlags.NonPublic | BindingFlags.Instance);
        await (Task)send.Invoke(c, new object[] { CancellationToken.None });
        c.Disconnect();
        var ex = await Assert.ThrowsAsync<GoProBleException>(() => (Task)send.Invoke(c, new object[] { CancellationToken.None }));
        Assert.Equal(GoProBleError.NotConnected, ex.Error);
    }

    [Fact]
    public async Task DisconnectIsQuietAndEndsCommands()
    {
        using var c = await ConnectAsync();
        var lost = false;
        c.ConnectionLost += (_, _) => lost = true;
        c.Disconnect();
        Assert.False(c.IsConnected);
        Assert.Null(c.ConnectedDeviceName);
        var ex = await Assert.ThrowsAsync<GoProBleException>(() => c.StartRecordingAsync());
        Assert.Equal("Not connected to a camera.", ex.Message);
        // A deliberate Disconnect raises no ConnectionLost.
        Assert.False(lost);
    }

    [Fact]
    public async Task DroppedLinkIsReportedAndReconnects()
    {
        // drop:1 has the simulator drop the link on its own; ConnectionLost must fire within 5 s.
        using var c = await ConnectAsync("1,drop:1");
        var lost = new TaskCompletionSource<bool>();
        c.ConnectionLost += (_, _) => lost.TrySetResult(true);
        Assert.Same(lost.Task, await Task.WhenAny(lost.Task, Task.Delay(5000)));
        Assert.False(c.IsConnected);
        // The dropped link's keep-alive timer is read before reconnecting; once the new link is
        // up, Change on it throws ObjectDisposedException, which a Timer does only after it has
        // been disposed.
        var oldKeepAlive = (System.Threading.Timer)typeof(GoProBleController).GetField("_keepAliveTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", "1");
        await c.ConnectAsync(Camera);
        Assert.True(c.IsConnected);
        Assert.Throws<ObjectDisposedException>(() => oldKeepAlive.Change(Timeout.Infinite, Timeout.Infinite)); // the dropped link's keep-alive ended
        await c.PollStatusAsync();
    }

    [Fact]
    public async Task RejectedCommandsEndInPlainSentences()
    {
        using var c = await ConnectAsync();
        await c.SetPresetAsync(GoProPresetGroup.Video);
        var idle = await Assert.ThrowsAsync<GoProBleException>(() => c.SendHighlightAsync());
        // A hilight sent with no recording running is refused with this exact sentence.
        Assert.Equal("The camera reported an error while trying to tag a hilight. Try again.", idle.Message);
        await c.StartRecordingAsync();
        try
        {
            // Changing the preset while recording is rejected as CommandRejected, and afterwards
            // the mode is still Video's 12.
            var busy = await Assert.ThrowsAsync<GoProBleException>(() => c.SetPresetAsync(GoProPresetGroup.Photo));
            Assert.Equal(GoProBleError.CommandRejected, busy.Error);
            Assert.Contains("It may be busy", busy.Message);
        }
        finally { await c.StopRecordingAsync(); }
        Assert.Equal(12, (await c.PollStatusAsync()).FlatMode);
    }

    [Fact]
    public async Task SilentCameraTimesOutWithASentence()
    {
        // With mute the simulator never answers, so connecting fails with ResponseTimeout and the
        // controller stays disconnected.
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", "1,mute");
        using var c = new GoProBleController();
        var ex = await Assert.ThrowsAsync<GoProBleException>(() => c.ConnectAsync(Camera));
        Assert.Equal(GoProBleError.ResponseTimeout, ex.Error);
        Assert.Equal("The camera didn't answer in time. Move closer and try again.", ex.Message);
        Assert.False(c.IsConnected);
    }

    [Fact]
    public void CardRowsStayInTheOrderTheyAreAdded() => TestEnv.OnUi(() =>
    {
        using var f = new Form { Size = new Size(1000, 700) };
        f.Controls.Add(new CameraControl()); f.Show();
        // Card bodies are the TableLayoutPanels placed directly inside a ModernCard.
        var bodies = TestEnv.All(f).OfType<TableLayoutPanel>().Where(t => t.Parent is DordaRia.Controls.ModernCard).ToList();
        Assert.Equal(2, bodies.Count); // Find your camera, Camera
        foreach (var body in bodies)
            Assert.Equal(Enumerable.Range(0, body.Controls.Count), body.Controls.Cast<Control>().Select(c => body.GetPositionFromControl(c).Row));
    });

    [Fact]
    public async Task UnknownAddressIsUnreachable()
    {
        Environment.SetEnvironmentVariable("DORDARIA_BLE_SIM", "1");
        using var c = new GoProBleController();
        var ex = await Assert.ThrowsAsync<GoProBleException>(() => c.ConnectAsync(0x112233445566));
        Assert.Equal(GoProBleError.DeviceUnreachable, ex.Error);
    }
}

// The byte rules the controller rests on.
public class GoProProtocolTests
{
    [Fact]
    public void LongMessageSplitsAndReassembles()
    {
        var message = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        var packets = P.Packetize(message).ToList();
        // 300 is 0x12C; the first packet's two header bytes carry that length in their low 13
        // bits.
        Assert.Equal(new byte[] { 0x21, 0x2C }, packets[0].Take(2));
        Assert.All(packets, p => Assert.InRange(p.Length, 2, 20));
        // Continuation headers set the top bit and count from 0 modulo 16, so the last of n
        // packets carries counter n − 2.
        Assert.Equal(0x80 | (packets.Count - 2) % 16, packets[^1][0]);
        var acc = new P.BleMessageAccumulator();
        // Feed returns true only for the packet that completes the message.
        Assert.Equal(packets.Count - 1, packets.Count(p => !acc.Feed(p)));
        Assert.Equal(message, acc.Message);
    }

    [Fact]
    public void AccumulatorIgnoresStrayContinuationAndRestartsOnNewStart()
    {
        var acc = new P.BleMessageAccumulator();
        // A continuation with no start before it is ignored; 0x05 begins a 5-byte message that two
        // bytes cannot finish.
        Assert.False(acc.Feed(new byte[] { 0x80, 1, 2 }));
        Assert.False(acc.Feed(new byte[] { 0x05, 9, 9 }));
        // A new start drops the unfinished message; length 2 is complete at once.
        Assert.True(acc.Feed(new byte[] { 0x02, 0x3E, 0x00 }));
        Assert.Equal(new byte[] { 0x3E, 0x00 }, acc.Message);
        // A start byte of 0x60 does not complete a message.
        Assert.False(new P.BleMessageAccumulator().Feed(new byte[] { 0x60, 1 }));
        // 0x40 is followed by a two-byte length, here 1, so only 0x18 forms the message.
        Assert.True(acc.Feed(new byte[] { 0x40, 0x00, 0x01, 0x18 }));
        Assert.Equal(new byte[] { 0x18 }, acc.Message);
    }

    [Fact]
    public void StatusParsingKeepsMissingValuesApart()
    {
        // After id 0x13 and status 0, values follow as id, length, bytes: 0x0A holds one byte 0,
        // and 0x23 holds four bytes read big-endian as 65536.
        var msg = new byte[] { 0x13, 0x00, 0x0A, 0x01, 0x00, 0x23, 0x04, 0x00, 0x01, 0x00, 0x00 };
        Assert.True(P.TryParseQueryResponse(msg, out _, out var status, out var values));
        var s = P.ToCameraStatus(values);
        // Battery and card space are absent from the message and come back as -1, not 0.
        Assert.Equal((GoProCommandStatus.Success, false, 65536, -1, -1L), (status, s.EncodingActive, s.RemainingVideoSeconds, s.BatteryPercent, s.SdRemainingKilobytes));
        // Without its last byte the four-byte value is short, so parsing fails.
        Assert.False(P.TryParseQueryResponse(msg.Take(msg.Length - 1).ToArray(), out _, out _, out _));
        // A four-byte value under 0x36 still leaves the card space at -1.
        Assert.Equal(-1L, P.ToCameraStatus(new Dictionary<byte, byte[]> { [0x36] = new byte[4] }).SdRemainingKilobytes);
    }

    [Fact]
    public void CommandStatusesAndRequestBytes()
    {
        Assert.True(P.TryParseCommandResponse(new byte[] { 0x3E, 0x02 }, out var id, out var busy, out var payload));
        // 0x02 comes back as InvalidParameter; with no further bytes the payload is empty.
        Assert.Equal(((byte)0x3E, GoProCommandStatus.InvalidParameter, 0), (id, busy, payload.Length));
        Assert.True(P.TryParseCommandResponse(new byte[] { 0x03, 0x81, 0x08, 0x01 }, out _, out var s, out payload));
        // A status byte of 0x81 is passed through as a cast, and the bytes after it form the
        // payload.
        Assert.Equal((GoProCommandStatus)0x81, s);
        Assert.Equal(new byte[] { 0x08, 0x01 }, payload);
        Assert.Equal(new byte[] { 0x3E, 0x02, 0x03, 0xEA }, P.BuildLoadPresetGroup(GoProPresetGroup.Timelapse));
        Assert.Equal(new byte[] { 0x03, 0x01, 0x08, 0x00, 0x12, 0x08 }, P.BuildPairingComplete("DordaRia").Take(6));
        // A 128-character name is rejected with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => P.BuildPairingComplete(new string('x', 128)));
    }
}
